/*
 * Lists three payment forms, numbered from zero in order.
 */
namespace DRAROLIO.Core.Payments
{
    public enum PaymentForm
    {
        DebitCard,
        CreditCard,
        Cash
    }
}
