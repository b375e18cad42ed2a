/*
 * Names four invoice states, valued zero (Paid) through three (Cancelled) by default.
 */
namespace Billing.Domain;

public enum InvoiceStatus
{
    Paid,
    PartiallyPaid,
    Unpaid,
    Cancelled
}
