/*
 * Names five payment modes, numbered zero to four in declared order.
 */
namespace Billing.Domain;

public enum PaymentMode
{
    Cash,
    Upi,
    Card,
    BankTransfer,
    Cheque
}
