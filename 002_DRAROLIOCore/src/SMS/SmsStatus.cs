/*
 * Lists two SMS states whose values are character codes with Spanish display names.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.SMS
{
    public enum SMSStatus
    {
        [Display(Name = "Enviado")]
        Delivered = 'D',
        [Display(Name = "No enviado")]
        Dropped = 'R'
    }
}
