/*
 * Lists email delivery states; each member's value is a character code, not a position, and each
 * carries a Spanish display name.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Mailing
{
    public enum MailStatus
    {
        /// <summary>
        /// The numeric value is the character's code, so casting to char gives back the letter, as
        /// with Pending and 'I'.
        /// </summary>
        [Display(Name = "Pendiente")]
        Pending = 'I',
        [Display(Name = "Procesado")]
        Processed = 'P',
        [Display(Name = "Enviado")]
        Delivered = 'D',
        [Display(Name = "No enviado")]
        Dropped = 'R',
        [Display(Name = "Abierto")]
        Opened = 'O',
        [Display(Name = "Rebote")]
        Bounced = 'B',
        [Display(Name = "Clic")]
        Clicked = 'C',
        [Display(Name = "Reintentando")]
        Deferred = 'E',
        [Display(Name = "Reportado como spam")]
        Spam = 'S',
        [Display(Name = "Retirado")]
        Unsubscribe = 'U'
    }
}
