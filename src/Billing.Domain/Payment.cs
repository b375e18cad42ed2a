/*
 * One payment toward the invoice in InvoiceId, which AppDbContext maps as the foreign key of
 * Invoice.Payments; CustomerId and Reference may be null.
 */
namespace Billing.Domain;

public class Payment
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public int? CustomerId { get; set; }
    public DateTime DateUtc { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode Mode { get; set; }
    public string? Reference { get; set; }
}
