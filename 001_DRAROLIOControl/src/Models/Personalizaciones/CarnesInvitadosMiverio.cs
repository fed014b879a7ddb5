/*
 * SQLite.Net row keyed by the string car_codigoP, holding a number and two flags, plus BaseModel's
 * unstored fields.
 */
namespace DRAROLIO.Control.Models.Personalizaciones
{
    public class CarnesInvitadosMiverio : BaseModel
    {
        [SQLite.Net.Attributes.PrimaryKey] public string car_codigoP{ get; set; }
        public int car_numero { get; set; }
        public bool car_estado { get; set; }
        public bool car_disponible { get; set; }
    }
}
