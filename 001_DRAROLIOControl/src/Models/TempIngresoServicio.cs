/*
 * Has no PrimaryKey attribute, so accser_consecutivoP is a plain column. The two indexes let rows
 * be queried by accser_per_codigo or accser_inv_consecutivo.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class TempIngresoServicio
    {
        public int accser_consecutivoP { get; set; }
        [SQLite.Net.Attributes.Indexed] public string accser_per_codigo { get; set; }
        [SQLite.Net.Attributes.Indexed] public int? accser_inv_consecutivo { get; set; }
        public DateTime accser_fecha_hora { get; set; }
        public int accser_serins_consecutivo { get; set; }
        public bool accser_estado { get; set; }
    }
}
