/*
 * Has the same columns as TempIngresoServicio, except that a Guid key replaces
 * accser_consecutivoP, so rows with equal codes can coexist.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class UltimosAccesosServicios
    {
        /// <summary>
        /// Each instance gets a new Guid, which gives inserts a unique key without the database
        /// generating one.
        /// </summary>
        public UltimosAccesosServicios()
        {
            id = Guid.NewGuid();
        }

        [SQLite.Net.Attributes.PrimaryKey]
        public Guid id { get; set; }
        [SQLite.Net.Attributes.Indexed] public string accser_per_codigo { get; set; }
        [SQLite.Net.Attributes.Indexed] public int? accser_inv_consecutivo { get; set; }
        public DateTime accser_fecha_hora { get; set; }
        public int accser_serins_consecutivo { get; set; }
        public bool accser_estado { get; set; }
    }
}
