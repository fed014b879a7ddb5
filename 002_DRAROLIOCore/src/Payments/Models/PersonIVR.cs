/*
 * Lower-case counterpart of Person without company, address or phone, used as the payer in
 * RedirectRequestIVR.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class PersonIVR
    {
        public DocumentType documentType { get; set; }
        public string document { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        public string email { get; set; }
        public string mobile { get; set; }
    }
}
