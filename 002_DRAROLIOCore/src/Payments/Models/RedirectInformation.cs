/*
 * Status of a redirect request together with the request itself and its Transaction payments.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class RedirectInformation
    {
        public ReqStatus Status { get; set; }
        public RedirectRequest Request { get; set; }
        public List<Transaction> Payment { get; set; }
    }
}
