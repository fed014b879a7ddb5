// Stand-in part of Spire.Xls: a plain PDF of text pages in Helvetica, written by hand.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Spire.Xls
{
    internal class PdfDocument
    {
        private readonly List<string> _pages = new List<string>();
        private readonly List<StringBuilder> _contents = new List<StringBuilder>();

        public void AddPage(float width, float height)
        {
            _pages.Add("[0 0 " + Number(width) + " " + Number(height) + "]");
            _contents.Add(new StringBuilder());
        }

        /// <summary>
        /// Writes one line of text with its baseline at x, y (points from the bottom left).
        /// </summary>
        public void Text(float x, float y, float size, string text)
        {
            var escaped = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")
                .Replace("\r", "").Replace("\n", " ");
            _contents[_contents.Count - 1].Append("BT /F1 ").Append(Number(size)).Append(" Tf ").Append(Number(x)).Append(' ')
                .Append(Number(y)).Append(" Td (").Append(escaped).Append(") Tj ET\n");
        }

        /// <summary>
        /// Objects: 1 catalog, 2 page tree, 3 font, then each page followed by its content.
        /// </summary>
        public void Save(Stream output)
        {
            // Helvetica with WinAnsiEncoding: the text is written in code page 1252.
            var encoding = Encoding.GetEncoding(1252);
            var buffer = new MemoryStream();
            var offsets = new List<long>();
            void Write(string s) { var b = encoding.GetBytes(s); buffer.Write(b, 0, b.Length); }
            void Object(string body) { offsets.Add(buffer.Length); Write(offsets.Count + " 0 obj\n" + body + "\nendobj\n"); }

            Write("%PDF-1.4\n");
            Object("<< /Type /Catalog /Pages 2 0 R >>");
            var kids = new StringBuilder();
            for (int i = 0; i < _pages.Count; i++) kids.Append(4 + 2 * i).Append(" 0 R ");
            Object("<< /Type /Pages /Kids [" + kids + "] /Count " + _pages.Count + " >>");
            Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < _pages.Count; i++)
            {
                Object("<< /Type /Page /Parent 2 0 R /MediaBox " + _pages[i] +
                    " /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                var content = _contents[i].ToString();
                Object("<< /Length " + encoding.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream");
            }

            var xref = buffer.Length;
            Write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var offset in offsets) Write(offset.ToString("D10") + " 00000 n \n");
            Write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            buffer.WriteTo(output);
        }

        private static string Number(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
