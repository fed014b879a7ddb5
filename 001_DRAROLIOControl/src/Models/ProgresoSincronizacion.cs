/*
 * Pairs a percentage with a message string, and no range is enforced.
 */
namespace DRAROLIO.Control.Models
{
    public class ProgresoSincronizacion
    {
        public double Porcentaje { get; set; }
        public string Mensaje { get; set; }
    }
}
