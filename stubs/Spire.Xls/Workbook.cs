// Stand-in for Spire.Xls's Workbook: reads an xlsx through EPPlus and saves its sheets as a plain PDF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OfficeOpenXml;

namespace Spire.Xls
{
    public class Workbook
    {
        private ExcelPackage _package;

        public void LoadFromStream(Stream stream, ExcelVersion version)
        {
            _package = new ExcelPackage(stream);
        }

        /// <summary>
        /// Prints each visible sheet: the used cells' text in their rows and columns, shrunk to the
        /// page width, paged by height, with the sheet's orientation, margins and footer texts.
        /// </summary>
        public void SaveToStream(Stream stream, FileFormat format)
        {
            var pdf = new PdfDocument();
            _package.Workbook.Calculate();
            foreach (var sheet in _package.Workbook.Worksheets.Where(s => s.Hidden == eWorkSheetHidden.Visible))
                PrintSheet(pdf, sheet);
            pdf.Save(stream);
        }

        private static void PrintSheet(PdfDocument pdf, ExcelWorksheet sheet)
        {
            var settings = sheet.PrinterSettings;
            var landscape = settings.Orientation == eOrientation.Landscape;
            float shortSide = settings.PaperSize == ePaperSize.A4 ? 595 : 612, longSide = settings.PaperSize == ePaperSize.A4 ? 842 : 792;
            float width = landscape ? longSide : shortSide, height = landscape ? shortSide : longSide;
            float left = Points(settings.LeftMargin), right = Points(settings.RightMargin);
            float top = Points(settings.TopMargin), bottom = Points(settings.BottomMargin);

            var rows = new List<int>();
            var columns = new List<int>();
            if (sheet.Dimension != null)
            {
                for (int r = sheet.Dimension.Start.Row; r <= sheet.Dimension.End.Row; r++)
                    if (!sheet.Row(r).Hidden) rows.Add(r);
                for (int c = sheet.Dimension.Start.Column; c <= sheet.Dimension.End.Column; c++)
                    if (!sheet.Column(c).Hidden) columns.Add(c);
            }

            // Column widths are in characters, about 7 pixels each plus 5 of padding, at 0.75 points a pixel.
            var columnWidths = columns.Select(c => (float)(sheet.Column(c).Width * 7 + 5) * 0.75f).ToList();
            var scale = Math.Min(1f, (width - left - right) / Math.Max(1f, columnWidths.Sum()));

            // Rows are cut into pages by the room between the top and bottom margins.
            var pages = new List<List<int>>();
            float used = float.MaxValue;
            foreach (var r in rows)
            {
                var rowHeight = (float)sheet.Row(r).Height * scale;
                if (used + rowHeight > height - top - bottom)
                {
                    pages.Add(new List<int>());
                    used = 0;
                }
                pages[pages.Count - 1].Add(r);
                used += rowHeight;
            }
            if (pages.Count == 0) pages.Add(new List<int>());

            for (int p = 0; p < pages.Count; p++)
            {
                pdf.AddPage(width, height);
                var y = height - top;
                foreach (var r in pages[p])
                {
                    y -= (float)sheet.Row(r).Height * scale;
                    var x = left;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        var cell = sheet.Cells[r, columns[i]];
                        var text = cell.Text;
                        var size = cell.Style.Font.Size * scale;
                        // Numbers and dates are right-aligned in their column, as a sheet shows them.
                        var numeric = cell.Value is IConvertible && !(cell.Value is string) && !(cell.Value is bool);
                        // Text runs on over empty neighbours and is cut at a filled one.
                        if (!numeric && i + 1 < columns.Count && sheet.Cells[r, columns[i + 1]].Value != null)
                            text = new string(text.Take((int)(columnWidths[i] * scale / (size * 0.55f))).ToArray());
                        if (text.Length > 0)
                        {
                            var textX = numeric ? x + columnWidths[i] * scale - TextWidth(text, size) - 2 : x + 2;
                            pdf.Text(textX, y + 3 * scale, size, text);
                        }
                        x += columnWidths[i] * scale;
                    }
                }

                var footer = sheet.HeaderFooter.OddFooter;
                var footerY = settings.FooterMargin > 0 ? (float)settings.FooterMargin * 72 : 22;
                Footer(pdf, footer.LeftAlignedText, sheet.Name, p, pages.Count, size => left, footerY);
                Footer(pdf, footer.CenteredText, sheet.Name, p, pages.Count, size => (width - size) / 2, footerY);
                Footer(pdf, footer.RightAlignedText, sheet.Name, p, pages.Count, size => width - right - size, footerY);
            }
        }

        /// <summary>
        /// Writes a footer part after replacing its codes: &amp;P page, &amp;N pages, &amp;A sheet, a
        /// number as the font size; other codes (fonts, bold, italics) are dropped.
        /// </summary>
        private static void Footer(PdfDocument pdf, string code, string sheetName, int page, int pages, Func<float, float> x, float y)
        {
            if (string.IsNullOrEmpty(code)) return;
            float size = 10;
            var text = Regex.Replace(code, "&(&|P|N|A|\\d+|\"[^\"]*\"|K[0-9A-Fa-f]{6}|[A-Za-z])", m =>
            {
                var c = m.Groups[1].Value;
                if (char.IsDigit(c[0])) size = int.Parse(c);
                return c == "&" ? "&" : c == "P" ? (page + 1).ToString() : c == "N" ? pages.ToString() : c == "A" ? sheetName : "";
            }).Trim();
            pdf.Text(x(TextWidth(text, size)), y, size, text);
        }

        private static float TextWidth(string text, float size)
        {
            // Helvetica's glyphs average a little over half the font size.
            return text.Length * size * 0.55f;
        }

        private static float Points(decimal inches)
        {
            // An unset margin reads as 0: three quarters of an inch then, as a new sheet has.
            return inches > 0 ? (float)inches * 72 : 54;
        }
    }
}
