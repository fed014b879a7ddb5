/*
 * Data shape for one public holiday as returned by the holidays API; HolidayManager deserializes a
 * list of these.
 */
using System.Collections.Generic;

namespace DRAROLIO.Core.Globalization.Holidays
{
    public class Holiday
    {
        public string date { get; set; }
        public string localName { get; set; }
        public string name { get; set; }
        public string countryCode { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword global serve as the property name.
        /// </summary>
        public bool @global { get; set; }
        public List<string> counties { get; set; }
        public string launchYear { get; set; }
        public List<string> types { get; set; }
    }
}
