namespace Billing.Domain;

/// <summary>The shop's own details, printed on every invoice. A single row with Id 1.</summary>
public class BusinessProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? Gstin { get; set; }
    public string? StateCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public byte[]? Logo { get; set; }
    public string InvoicePrefix { get; set; } = "INV";
    public string? TermsAndConditions { get; set; }
    public string? BankDetails { get; set; }
    public string? UpiId { get; set; }
    public string? ReceiptFooter { get; set; }

    /// <summary>False until the business name has been saved (first run).</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Name);
}
