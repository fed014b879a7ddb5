/*
 * The fields are static and readonly, so the two codes can't be reassigned at runtime.
 */
namespace DRAROLIO.Control.Models
{
    public static class TipoRegistro
    {
        public static readonly string Salida = "S";
        public static readonly string Entrada = "E";
    }
}
