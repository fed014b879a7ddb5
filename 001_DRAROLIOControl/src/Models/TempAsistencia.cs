/*
 * Has no primary key, only an index on acc_per_codigo, so many rows may share that value.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class TempAsistencia
    {
        [SQLite.Net.Attributes.Indexed] public string acc_per_codigo { get; set; }
        public DateTime acc_fecha_hora { get; set; }
        public string acc_tipo { get; set; }
        public string acc_fecha_hora_formatted { get; set; }
    }
}
