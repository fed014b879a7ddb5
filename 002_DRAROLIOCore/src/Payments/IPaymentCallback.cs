/*
 * Declares one awaitable hook receiving payment information and transaction details.
 */
using System.Threading.Tasks;

namespace DRAROLIO.Core.Payments
{
    public interface IPaymentCallback
    {
        Task OnPaymentCompleted(PaymentInfo paymentInfo, TransactionDetails details);
    }
}
