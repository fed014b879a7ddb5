/*
 * SQLite row model linking a person to an institutional service, with extra fields for a date, a
 * type, a last entry time and a status flag. Indexed columns support lookups by service, person
 * code and inv_consecutivoP.
 */
using SQLite.Net.Attributes;
using System;

namespace DRAROLIO.Control.Models.Personalizaciones
{
    public class ServiciosInstitucionalesPersonasMiverio : BaseModel
    {
        /// <summary>
        /// The key is a caller-supplied string, not auto-incremented, so each row needs its own
        /// distinct value before it is inserted.
        /// </summary>
        [PrimaryKey]
        public string primaryKey { get; set; }

        [Indexed]
        public int serins_consecutivoP { get; set; }

        public string serins_nombre { get; set; }

        [Indexed]
        public string per_codigoP { get; set; }

        [Indexed]
        public int? inv_consecutivoP { get; set; }

        public int? per_consecutivoP { get; set; }

        public string per_nombre { get; set; }

        public DateTime fecha { get; set; }

        public string tipo { get; set; }

        public DateTime? ultimo_ingreso { get; set; }

        public bool estado { get; set; }
    }
}
