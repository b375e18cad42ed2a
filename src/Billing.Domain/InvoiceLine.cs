/*
 * One line of a saved invoice: product details copied at sale time, inputs (quantity, rate,
 * discount, tax rate) and the computed amounts, numbered by LineNo under InvoiceId.
 */
namespace Billing.Domain;

public class InvoiceLine
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public int LineNo { get; set; }
    /// <summary>
    /// Nullable, so a line can exist without a linked product.
    /// </summary>
    public int? ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? HsnCode { get; set; }
    public string Unit { get; set; } = "";
    /// <summary>Purchase price at the time of sale.</summary>
    public decimal CostPrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public bool PriceIncludesTax { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal TaxRate { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
}
