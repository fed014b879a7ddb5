/*
 * Tests the CSV and fixed-width generators, which take the columns, their order, formats and
 * widths from the attributes on Row's properties. Properties without a column attribute are not
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRAROLIO.Core.IO.TextFiles.CSV;
using DRAROLIO.Core.IO.TextFiles.FixedWidth;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class TextFileTests
    {
        public class Row
        {
            /// <summary>
            /// Declared first but given index 2, so the expected output shows that columns follow
            /// their index, not their declaration order.
            /// </summary>
            [CSVColumn(2, HeaderText = "Fecha", DateTimeFormat = "yyyy-MM-dd")]
            [FixedWidthColumn(2, 8, DateTimeFormat = "yyyyMMdd")]
            public DateTime? Date { get; set; }

            [CSVColumn(1)]
            [FixedWidthColumn(1, 4, Alignment = ColumnAlignment.Left)]
            public string Code { get; set; }

            [CSVColumn(3)]
            [FixedWidthColumn(3, 5)]
            public int Amount { get; set; }

            /// <summary>
            /// Has no column attribute, so its "x" must not appear in either output.
            /// </summary>
            public string NotAColumn { get; set; }
        }

        private static readonly List<Row> Rows = new List<Row>
        {
            new Row { Code = "A1", Date = new DateTime(2024, 3, 1), Amount = 150, NotAColumn = "x" },
            new Row { Code = "LONGCODE", Date = null, Amount = 7 },
        };

        [Fact]
        public void CSV_WritesHeadersAndColumnsInIndexOrder()
        {
            var text = new CSVTextFileGenerator<Row>(';', true).GenerateAsText(Rows);

            // The header uses HeaderText where one is given and the property name otherwise. A
            // null date writes an empty field.
            Assert.Equal("Code;Fecha;Amount\r\nA1;2024-03-01;150\r\nLONGCODE;;7\r\n".Replace("\r\n", Environment.NewLine), text);

            // A value holding the delimiter or a quote is quoted.
            var quoted = new CSVTextFileGenerator<Row>(';', false).GenerateAsText(new List<Row> { new Row { Code = "A;\"1\"", Amount = 2 } });
            // The value A;"1" has each quote doubled and is wrapped in quotes. With headers off,
            // only the data line is written, and the null date stays empty.
            Assert.Equal("\"A;\"\"1\"\"\";;2" + Environment.NewLine, quoted);
        }

        [Fact]
        public void FixedWidth_PadsAlignsAndCutsEachColumn()
        {
            var text = new FixedWidthTextFileGenerator<Row>('0', false).GenerateAsText(Rows);

            // Row one: "A1" is left-aligned in width 4 and padded to "A100", the date is
            // "20240301", and 150 is right-aligned in width 5 as "00150". Row two: "LONGCODE" is
            // cut to "LONG", the null date becomes "00000000", and 7 becomes "00007".
            Assert.Equal("A1002024030100150\r\nLONG0000000000007\r\n".Replace("\r\n", Environment.NewLine), text);

            // The stream comes back at its start.
            using (var reader = new StreamReader(new FixedWidthTextFileGenerator<Row>('0', false).Generate(Rows)))
                Assert.Equal(text, reader.ReadToEnd());
        }
    }
}
