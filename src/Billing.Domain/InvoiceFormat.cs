/*
 * Names four invoice layouts: A4 and A5 sheets, 80 mm and 58 mm thermal rolls.
 */
namespace Billing.Domain;

public enum InvoiceFormat
{
    A4,
    A5,
    Thermal80mm,
    Thermal58mm
}
