/*
 * Pairs an AuthDataIVR credential block with a string internal reference.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class AuthenticatedModelIVR
    {
        public AuthDataIVR auth { get; set; }
        public string internalReference { get; set; }
    }
}
