/*
 * Attribute for a class or property holding two strings, a section's initial and final values,
 * which the constructor sets and the properties expose.
 */
using System;

namespace DRAROLIO.Core.IO.TextFiles.FixedWidth
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class FixedWidthSectionAttribute: Attribute
    {
        public string SectionInitialValue { get; set; }
        public string SectionFinalValue { get; set; }


        public FixedWidthSectionAttribute(string initialValue, string finalValue)
        {
            this.SectionInitialValue = initialValue;
            this.SectionFinalValue = finalValue;
        }
    }
}
