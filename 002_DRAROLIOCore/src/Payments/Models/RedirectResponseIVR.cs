/*
 * Lower-case redirect answer; unlike RedirectResponse, its request id is a string and its status
 * is a ReqStatusIVR.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class RedirectResponseIVR
    {
        public string requestId { get; set; }
        /// <summary>
        /// URL hacia Placetopay
        /// </summary>
        public string processUrl { get; set; }
        public ReqStatusIVR status { get; set; }
    }
}
