/*
 * SQLite.Net row keyed by the int inv_consecutivoP, holding name and identification strings plus
 * BaseModel's unstored fields.
 */
namespace DRAROLIO.Control.Models.Personalizaciones
{
    public class InvitadosMiverio : BaseModel
    {
        [SQLite.Net.Attributes.PrimaryKey] public int inv_consecutivoP { get; set; }
        public string inv_nombres { get; set; }
        public string inv_apellidos { get; set; }
        public string tipdoc_abreviatura { get; set; }
        public string inv_numero_identificacion { get; set; }
        /// <summary>
        /// Indexed so queries filtering on inv_car_codigo avoid a full scan.
        /// </summary>
        [SQLite.Net.Attributes.Indexed] public string inv_car_codigo { get; set; }
    }
}
