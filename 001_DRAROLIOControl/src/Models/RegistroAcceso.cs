/*
 * FechaRegistro always has a value, while FechaUltimoAcceso may be null.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class RegistroAcceso
    {
        public DateTime? FechaUltimoAcceso { get; set; }
        public DateTime FechaRegistro { get; set; }
        public string Tipo { get; set; }
    }
}
