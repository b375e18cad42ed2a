/*
 * A saved invoice: numbering, dates, copied customer fields, computed totals and paid amount, with
 * its lines and payments as child lists. Balance and StatusFor derive from GrandTotal and
 * PaidAmount.
 */
namespace Billing.Domain;

/// <summary>A saved bill. The customer's details are copied in, so later edits do not change it.</summary>
public class Invoice
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public string FinancialYear { get; set; } = "";
    public int SequenceNo { get; set; }
    public DateTime InvoiceDateUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? CustomerPhone { get; set; }
    public string? CustomerAddress { get; set; }
    public string? CustomerGstin { get; set; }
    public string? PlaceOfSupplyStateCode { get; set; }
    public bool IsInterState { get; set; }

    public decimal BillDiscountPercent { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxableTotal { get; set; }
    public decimal CgstTotal { get; set; }
    public decimal SgstTotal { get; set; }
    public decimal IgstTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }

    public InvoiceStatus Status { get; set; }
    public string? Notes { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public string? CancelReason { get; set; }

    public List<InvoiceLine> Lines { get; set; } = [];
    public List<Payment> Payments { get; set; } = [];

    /// <summary>
    /// Goes negative if PaidAmount exceeds GrandTotal.
    /// </summary>
    public decimal Balance => GrandTotal - PaidAmount;

    /// <summary>
    /// Checked in order: with a grand total of 500, paying 500 or more gives Paid, 200 gives
    /// PartiallyPaid and 0 gives Unpaid. A zero total with nothing paid counts as Paid.
    /// </summary>
    public static InvoiceStatus StatusFor(decimal grandTotal, decimal paid) =>
        paid >= grandTotal ? InvoiceStatus.Paid
        : paid > 0 ? InvoiceStatus.PartiallyPaid
        : InvoiceStatus.Unpaid;
}
