/*
 * Keyed by acc_per_codigo, so unlike TempAsistencia the table holds at most one row per code.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class UltimasAsistencias
    {
        [SQLite.Net.Attributes.PrimaryKey] public string acc_per_codigo { get; set; }
        public DateTime acc_fecha_hora { get; set; }
        public string acc_tipo { get; set; }
    }
}
