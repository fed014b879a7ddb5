using System;

namespace DRAROLIO.Control.Models
{
    public class Persona : BaseModel
    {
        public string per_nombre_completo { get; set; }
        /// <summary>
        /// The person code is the key, so saving a person with a known code overwrites the stored
        /// row.
        /// </summary>
        [SQLite.Net.Attributes.PrimaryKey] public string per_codigoP { get; set; }
        /// <summary>
        /// Indexed so a card or document lookup by identification number avoids a full scan.
        /// </summary>
        [SQLite.Net.Attributes.Indexed] public string per_numero_identificacion { get; set; }
        public string per_perfil { get; set; }
        public string per_genero { get; set; }
        public string pro_nombre { get; set; }
        public string sed_nombre { get; set; }
        public string jor_nombre { get; set; }
        public string niv_nombre { get; set; }
        public string matpro_estado { get; set; }
        public int? inv_consecutivoP { get; set; }

        /// <summary>
        /// The photo URL and image are ignored by SQLite and are lost on reload, so they must be
        /// fetched again.
        /// </summary>
        [SQLite.Net.Attributes.Ignore]public string UrlFoto { get; set; }

        //Fecha de la última actualización o inserción de los datos completos de la persona.
        [SQLite.Net.Attributes.Ignore] public DateTime? per_fecha_ultima_actualizacion { get; set; }

        [SQLite.Net.Attributes.Ignore] public System.Drawing.Image Photo { get; set; }

        //Cuando se trata de usuarios locales (generalmente invitados extranjeros) este campo identifica que la persona está actualmente se encuentra activo en alguno de los servicios
        [SQLite.Net.Attributes.Ignore] public bool ServicioActivo { get; set; }

    }

}
