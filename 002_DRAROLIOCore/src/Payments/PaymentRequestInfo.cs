/*
 * Holds a request id, its AplentId, a date and a retry count.
 */
using System;

namespace DRAROLIO.Core.Payments
{
    public class PaymentRequestInfo
    {
        public int RequestId { get; set; }
        public Guid AplentId { get; set; }
        public DateTime Date { get; set; }
        public int Retries { get; set; }
    }
}
