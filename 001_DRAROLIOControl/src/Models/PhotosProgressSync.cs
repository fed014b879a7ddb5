/*
 * SQLite.Net row that tracks a total count, a current count, a Personas string, a timestamp and a
 * completion flag.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class PhotosProgressSync
    {
        /// <summary>
        /// Assigns a fresh Guid so each new instance has a distinct primary key before insert.
        /// Loading from the table then overwrites it.
        /// </summary>
        public PhotosProgressSync()
        {
            id = Guid.NewGuid();
        }
        [SQLite.Net.Attributes.PrimaryKey]
        public Guid id { get; set; }
        public int TotalFotos { get; set; }
        public int CantidadActual { get; set; }
        public string Personas { get; set; }
        public DateTime? LastFullUpdate { get; set; }
        public bool Completado { get; set; }
        /// <summary>
        /// Nullable and indexed, so rows can be found by Token or have none.
        /// </summary>
        [SQLite.Net.Attributes.Indexed] public Guid? Token { get; set; }
    }
}
