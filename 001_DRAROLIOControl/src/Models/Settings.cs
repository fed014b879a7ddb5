/*
 * Settings row whose Id SQLite.Net assigns on insert through AutoIncrement, holding sync
 * timestamps, version numbers and a time difference.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class Settings
    {
        [SQLite.Net.Attributes.PrimaryKey] [SQLite.Net.Attributes.AutoIncrement] public int Id { get; set; }
        public DateTime? LastFullUpdate { get; set; }
        /// <summary>
        /// A non-nullable double, so it reads 0 until it is set.
        /// </summary>
        public double LastTimeDifference { get; set; }
        public DateTime? LastLogsSync { get; set; }
        public DateTime? LastServicesLogsSync { get; set; }
        /// <summary>
        /// There are three separate nullable versions, so each data set tracks its own, and each
        /// starts as null.
        /// </summary>
        public long? LastVersion { get; set; }
        public long? LastVersionMora { get; set; }
        public long? LastVersionServiciosInstitucionales { get; set; }

        public int? TipoQ10Control { get; set; }
    }
}
