/*
 * Immutable request records for creating invoices and listing them: bill lines, payments, customer
 * details and a bill-level discount percent, plus a filter by local date range and optional text
 * and status.
 */
using Billing.Domain;

namespace Billing.Application;

public sealed record BillLineRequest(
    int? ProductId, string ProductName, string? HsnCode, string Unit,
    decimal Quantity, decimal Rate, decimal DiscountPercent,
    decimal TaxRate, bool PriceIncludesTax);

public sealed record PaymentRequest(PaymentMode Mode, decimal Amount, string? Reference = null);

/// <summary>
/// Customer id and phone are nullable, while customer name is not, and notes default to null.
/// </summary>
public sealed record CreateInvoiceRequest(
    int? CustomerId, string CustomerName, string? CustomerPhone,
    IReadOnlyList<BillLineRequest> Lines,
    decimal BillDiscountPercent,
    IReadOnlyList<PaymentRequest> Payments,
    string? Notes = null);

public sealed record InvoiceFilter(
    DateTime FromLocalDate, DateTime ToLocalDate,
    string? Text = null, InvoiceStatus? Status = null);
