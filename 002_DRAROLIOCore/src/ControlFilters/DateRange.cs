/*
 * Optional start and end dates; either end may be null.
 */
using System;

namespace DRAROLIO.Core.ControlFilters
{
    public class DateRange
    {
        public DateTime? InitialDate { get; set; }
        public DateTime? FinalDate { get; set; }
    }
}
