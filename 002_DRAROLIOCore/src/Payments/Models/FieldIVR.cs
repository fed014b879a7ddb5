/*
 * Keyword and value pair with a displayOn string; RedirectRequestIVR and TransactionIVR hold lists
 * of these.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class FieldIVR
    {
        public string keyword { get; set; }
        public string value { get; set; }
        public string displayOn { get; set; }
    }
}
