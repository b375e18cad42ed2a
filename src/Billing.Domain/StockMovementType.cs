/*
 * Names six stock movement kinds, numbered zero (Opening) to five (Adjustment).
 */
namespace Billing.Domain;

public enum StockMovementType
{
    Opening,
    Purchase,
    Sale,
    SaleCancelled,
    SalesReturn,
    Adjustment
}
