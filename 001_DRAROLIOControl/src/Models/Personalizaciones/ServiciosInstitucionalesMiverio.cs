/*
 * Keyed by serins_consecutivoP. Unlike InvitadosMiverio it does not extend BaseModel, so it lacks
 * tipo_modificacion and version.
 */
namespace DRAROLIO.Control.Models.Personalizaciones
{
    public class ServiciosInstitucionalesMiverio
    {
        [SQLite.Net.Attributes.PrimaryKey] public int serins_consecutivoP { get; set; }
        public string serins_nombre { get; set; }
        public bool seleccionado { get; set; }
        public bool enabled { get; set; }
    }
}
