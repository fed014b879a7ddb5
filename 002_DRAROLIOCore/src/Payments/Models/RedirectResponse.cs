/*
 * Answer to a redirect request: a numeric request id, a status and a process URL.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class RedirectResponse
    {
        public int RequestId { get; set; }
        public ReqStatus Status { get; set; }
        public string ProcessUrl { get; set; }
    }
}
