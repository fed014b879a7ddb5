/*
 * Holds institution strings, a logo URL with an in-memory WPF image, and a string-to-string
 * Dictionary of extra values.
 */
using System.Collections.Generic;

namespace DRAROLIO.Control.Models
{
    public class InstitutionInfo
    {
        public string aplent_codigoP { get; set; }
        public string aplent_id { get; set; }
        public string aplent_tema_color { get; set; }
        public string aplent_zona_horaria { get; set; }
        public string UrlLogo { get; set; }
        /// <summary>
        /// Held only in memory; nothing here keeps it in step with UrlLogo.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage Logo { get; set; }
        public Dictionary<string, string> Personalizaciones { get; set; }
    }
}
