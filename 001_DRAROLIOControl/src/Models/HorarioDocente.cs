/*
 * Plain data holder with no SQLite attributes: a consecutive number, start and end DateTime values
 * and several name strings, with no logic tying them together.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class HorarioDocente
    {
        public int hor_consecutivoP { get; set; }
        public string aul_nombre { get; set; }
        public string sed_nombre { get; set; }
        public string gru_nombre { get; set; }
        public DateTime hor_fecha_inicio { get; set; }
        public DateTime hor_fecha_fin { get; set; }
        public string plaaca_nombre { get; set; }
        public string asi_nombre { get; set; }
    }
}
