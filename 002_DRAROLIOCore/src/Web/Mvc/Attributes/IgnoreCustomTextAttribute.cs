using System;

namespace DRAROLIO.Core.Web.Mvc.Attributes
{
    /// <summary>
    /// Keeps a property's title out of ExcelGenerator's text replacements.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreCustomTextAttribute : Attribute
    {
    }
}
