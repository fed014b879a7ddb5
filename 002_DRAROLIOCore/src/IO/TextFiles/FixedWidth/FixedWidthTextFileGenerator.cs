/*
 * Writes each item of a list as one line of fixed-width columns, taking the properties marked with
 * FixedWidthColumnAttribute in Index order. Each value becomes text, then Pad fills it with
 * PaddingChar to the column's Width or cuts it to that width. An optional header line goes first,
 * and Generate returns a MemoryStream rewound to its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DRAROLIO.Core.IO.TextFiles.FixedWidth
{
    public class FixedWidthTextFileGenerator<T> : BaseTextFileGenerator<T> where T : class, new()
    {
        private char _paddingChar = ' ';
        public char PaddingChar
        {
            get { return _paddingChar; }
            set { _paddingChar = value; }
        }
        public FixedWidthTextFileGenerator() : base()
        {
        }
        public FixedWidthTextFileGenerator(char paddingChar, bool showHeaders): base(showHeaders) 
        {
            this._paddingChar = paddingChar;
        }   
        public override Stream Generate(List<T> data, Encoding encoder = null)
        {
            if (encoder == null)
            {
                // No byte order mark, so the first field starts at the first byte.
                encoder = new UTF8Encoding(false);
            }

            MemoryStream stream = new MemoryStream();

            var properties = GetProperties(typeof(FixedWidthColumnAttribute));

            int columns = properties.Count();

            // leaveOpen true lets disposing the writer flush its text without closing the
            // MemoryStream, which is then rewound and returned.
            using (StreamWriter writer = new StreamWriter(stream, encoder, 1024, true))
            {
                if (this.ShowHeaders)
                {
                    foreach (var cell in properties)
                    {
                        // A header uses HeaderText, or the property name when that is empty, and
                        // is padded like the cells.
                        var header = (string.IsNullOrEmpty(cell.AttributeData.HeaderText)) ? cell.Property.Name : cell.AttributeData.HeaderText;

                        writer.Write(this.Pad(header,
                        ((FixedWidthColumnAttribute)cell.AttributeData).Width,
                        _paddingChar,
                        ((FixedWidthColumnAttribute)cell.AttributeData).Alignment));
                    }

                    writer.WriteLine();
                }



                foreach (var row in data)
                {
                    foreach (var property in properties)
                    {
                        string cellValue = string.Empty;

                        object value = property.Property.GetValue(row, null);
                        if (value != null)
                        {
                            // Dates use the column's DateTimeFormat; when none is set, the general
                            // format applies, in the current culture.
                            if (property.Property.PropertyType == typeof(DateTime) || property.Property.PropertyType == typeof(DateTime?))
                            {
                                cellValue = ((DateTime)value).ToString(property.AttributeData.DateTimeFormat);
                            }
                            else
                            {
                                // Other values use ToString in the current culture; a null value
                                // gives an empty cell, filled entirely with PaddingChar.
                                cellValue = property.Property.GetValue(row, null).ToString();
                            }
                        }


                        writer.Write(this.Pad(cellValue,
                            ((FixedWidthColumnAttribute)property.AttributeData).Width,
                            _paddingChar,
                            ((FixedWidthColumnAttribute)property.AttributeData).Alignment));
                    }
                    writer.WriteLine();
                }
            }
            stream.Position = 0;
            return stream;
        }

        private string Pad(string text, int width, char paddingChar, ColumnAlignment columnAlignment)
        {
            string result =string.Empty;
            if( text!=null)
                result = text;
            
            // Longer text is cut to its first width characters, whatever the alignment, so 12345
            // in width 3 gives 123. Shorter text is padded: 7 in width 3 with 0 gives 007, or 7
            // followed by two pads when Left.
            if (result.Length > width)
                result = result.Substring(0, width);
            else
                result = columnAlignment == ColumnAlignment.Left ? result.PadRight(width, paddingChar) :result.PadLeft(width, paddingChar);
            return result;
        }
    }
}
