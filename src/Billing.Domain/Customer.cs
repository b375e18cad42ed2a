namespace Billing.Domain;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Gstin { get; set; }
    public string? StateCode { get; set; }
    /// <summary>Dues carried over from before the shop started using this program.</summary>
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>A detached copy for editing.</summary>
    public Customer Clone() => (Customer)MemberwiseClone();
}
