/*
 * Shared constants: page sizes, resource and file names, a separator and personalization keys.
 */
namespace DRAROLIO.Control
{
    public class Constants
    {
        public const int NUMERO_ANIOS_INFO = 5;
        public const int TAMANO_PAGINA = 10000;
        public const int TAMANO_PAGINA_MORA = 2000;
        public const string SONIDO_ALERTA = "/Resources/Sounds/warning.wav";
        public const string CONFIG_FILE_NAME = "config";
        public const string PHOTOS_FOLDER = "rsc";
        public const string CONFIG_SEPARATOR = "|";

        /// <summary>
        /// Looked up in Institucion.Personalizaciones during login.
        /// </summary>
        public const string Z_PERSONALIZACION_SERVICIOS_INSTITUCIONALES = "159";
        public const string Z_PERSONALIZACION_CYDATOR = "300";
    }
}
