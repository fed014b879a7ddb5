/*
 * Holds a ReqStatus together with the request id, reference and signature strings of a
 * notification.
 */
namespace DRAROLIO.Core.Payments.Models
{
    public class Notification
    {
        public ReqStatus Status { get; set; }
        public string RequestId { get; set; }
        public string Reference { get; set; }
        public string Signature { get; set; }
    }
}
