/*
 * Writes a list of objects as delimited text into an in-memory stream, one line per item. Columns
 * are the properties that the base class's GetProperties returns for CSVColumnAttribute, in that
 * order. When ShowHeaders is set, a first line carries each attribute's HeaderText, or the
 * property name if that is empty. The stream is rewound and returned open for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DRAROLIO.Core.IO.TextFiles.CSV
{
    public class CSVTextFileGenerator<T> : BaseTextFileGenerator<T> where T : class, new()
    {
        public char Delimiter { get { return _delimiter; } set { _delimiter = value; } }
        private char _delimiter = ',';

        public CSVTextFileGenerator()
        {

        }

        public CSVTextFileGenerator(char delimiter, bool showHeaders) : base(showHeaders)
        {
            _delimiter = delimiter;
        }

        public override Stream Generate(List<T> data, Encoding encoder = null)
        {
            if (encoder == null)
            {
                // Passing false means the encoding writes no byte-order mark at the start of the
                // stream.
                encoder = new UTF8Encoding(false);
            }

            MemoryStream stream = new MemoryStream();
            IOrderedEnumerable<PropertyData> properties = GetProperties(typeof(CSVColumnAttribute));
            int propertyCount = properties.Count();

            // Passing true for leaveOpen lets disposing the writer flush its buffer without
            // closing the stream returned below.
            using (StreamWriter sw = new StreamWriter(stream, encoder, 1024, true))
            {
                // Create headers
                if (ShowHeaders)
                {
                    int i = 0;

                    foreach (PropertyData p in properties)
                    {
                        string headerText = string.IsNullOrEmpty(p.AttributeData.HeaderText) ? p.Property.Name : p.AttributeData.HeaderText;

                        // The delimiter goes only between columns, so three columns give "A,B,C"
                        // with no trailing delimiter.
                        sw.Write(headerText + (i < propertyCount - 1 ? _delimiter.ToString() : ""));
                        i++;
                    }

                    sw.WriteLine();
                }

                foreach (var dataItem in data)
                {
                    int i = 0;

                    // Write rows
                    foreach (PropertyData p in properties)
                    {
                        string value = string.Empty;
                        object objValue = p.Property.GetValue(dataItem, null);

                        // A null property value is written as an empty field.
                        if (objValue != null)
                        {
                            // A non-null DateTime? value is boxed as a plain DateTime, so the cast
                            // works for both types and uses the attribute's DateTimeFormat.
                            if (p.Property.PropertyType == typeof(DateTime) || p.Property.PropertyType == typeof(DateTime?))
                            {
                                value = ((DateTime)objValue).ToString(p.AttributeData.DateTimeFormat);
                            }
                            else
                            {
                                value = p.Property.GetValue(dataItem, null).ToString();
                            }
                        }

                        // A value holding the delimiter, a quote or a line break is quoted, its quotes
                        // doubled, so the columns stay in place.
                        if (value.IndexOfAny(new[] { _delimiter, '"', '\r', '\n' }) >= 0)
                            value = "\"" + value.Replace("\"", "\"\"") + "\"";
                        sw.Write(value + (i < propertyCount - 1 ? _delimiter.ToString() : ""));
                        i++;
                    }

                    sw.WriteLine();
                }
            }
            // The stream is rewound so the caller reads from the first byte.
            stream.Position = 0;

            return stream;
        }
    }
}
