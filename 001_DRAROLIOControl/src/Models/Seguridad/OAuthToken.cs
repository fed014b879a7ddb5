/*
 * Property names match the OAuth 2.0 token response fields. In that standard, expires_in counts
 * seconds and error_description accompanies error.
 */
namespace DRAROLIO.Control.Models.Seguridad
{
    public class OAuthToken
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        //Cuando es una respuesta errónea
        public string error { get; set; }
        public string error_description { get; set; }
    }
}
