/*
 * Four-string credential block (login, tranKey, nonce, seed) carried in AuthenticatedModelIVR's
 * auth field.
 */
using System.ComponentModel.DataAnnotations;

namespace DRAROLIO.Core.Payments.Models
{
    public class AuthDataIVR
    {
        public string login { get; set; }
        public string tranKey { get; set; }
        public string nonce { get; set; }
        public string seed { get; set; }
    }
}
