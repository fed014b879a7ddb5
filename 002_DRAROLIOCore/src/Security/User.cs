/*
 * Adapts a stored user row to the identity framework's IUser, exposing the numeric key as the
 * string Id and mapping UserName onto usu_nombre.
 */
using Microsoft.AspNet.Identity;

namespace DRAROLIO.Core.Security
{
    public class User : IUser
    {
        public string Id
        {
            get
            {
                // Derived on every read and has no setter; key 42 gives "42".
                return this.usu_consecutivoP.ToString();
            }
        }

        public string UserName
        {
            get
            {
                return usu_nombre;
            }
            set
            {
                usu_nombre = value;
            }
        }

        public int usu_consecutivoP { get; set; }
        public string usu_nombre { get; set; }
        public string usu_contrasena { get; set; }
        public string usu_hash_contrasena { get; set; }
        public string usu_security_stamp { get; set; }
    }
}
