/*
 * SQLite.Net row keyed by cre_consecutivoP. Most of its values are nullable, so a row may lack
 * them. Inheriting BaseModel adds two properties that are never stored.
 */
using System;

namespace DRAROLIO.Control.Models
{
    public class InfoMora : BaseModel
    {
        [SQLite.Net.Attributes.PrimaryKey] public int cre_consecutivoP { get; set; }
        public decimal? pago_minimo { get; set; }
        public DateTime? cre_fecha { get; set; }
        public string cre_pagare { get; set; }
        public int? total_pendiente { get; set; }
        public bool cre_paz_y_salvo { get; set; }
        public int? DiasMora { get; set; }
        /// <summary>
        /// Indexed so queries filtering on per_codigoP avoid a full scan. Persona uses the same
        /// name for its primary key.
        /// </summary>
        [SQLite.Net.Attributes.Indexed] public string per_codigoP { get; set; }
        public string estmor_concepto { get; set; }
        public string estmor_cuota { get; set; }
        public DateTime? estmor_fecha_vencimiento { get; set; }
        public DateTime? estmor_fecha_prorroga { get; set; }
    }
}
