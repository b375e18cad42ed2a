namespace Billing.Domain;

public static class InvoiceNumber
{
    /// <summary>Prefix, financial year and sequence separated by '/', e.g. "INV/2026-27/0001".</summary>
    public static string Format(string prefix, string financialYear, int sequence) =>
        $"{prefix}/{financialYear}/{sequence:0000}";
}
