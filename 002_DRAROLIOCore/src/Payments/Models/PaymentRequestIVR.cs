/*
 * Reduced lower-case payment block used by RedirectRequestIVR: reference, description, base amount
 * and the partial-payment flag.
 */
using System.ComponentModel.DataAnnotations;
using DRAROLIO.Core.Payments.Models;

namespace DRAROLIO.Core.Payments.Models
{
    public class PaymentRequestIVR
    {
        public string reference { get; set; }
        public string description { get; set; }
        public AmountBaseIVR amount { get; set; }
        public bool allowPartial { get; set; }
    }
}
