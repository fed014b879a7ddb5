/*
 * Marks a property as a fixed-width column at a given Index and Width in characters. Alignment
 * defaults to Right, and any value but Left pads on the left.
 */
using System;

namespace DRAROLIO.Core.IO.TextFiles.FixedWidth
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FixedWidthColumnAttribute: TextFileColumnAttribute
    {
        public int Width { get; set; }

        private ColumnAlignment _alignment = ColumnAlignment.Right;
        public ColumnAlignment Alignment
        {
            get { return _alignment; }
            set { _alignment = value; }
        }


        public FixedWidthColumnAttribute(int index, int width) :
            base(index)
        {
            this.Width = width;
        }
    }
}
