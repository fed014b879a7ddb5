/*
 * Marks a property as a CSV column placed by its index.
 */
using System;

namespace DRAROLIO.Core.IO.TextFiles.CSV
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CSVColumnAttribute : TextFileColumnAttribute
    {
        public CSVColumnAttribute(int index) : base(index)
        {
        }
    }
}
