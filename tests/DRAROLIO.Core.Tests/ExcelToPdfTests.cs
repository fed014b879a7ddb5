/*
 * Checks that ExcelToPDFGenerator prints a filled worksheet to a PDF and still keeps the workbook.
 * The PDF bytes are read as Windows-1252 text to find the page size and text operators, and
 * baseStream is then reopened as an xlsx package.
 */
using System.IO;
using System.Text;
using DRAROLIO.Core.IO.Excel;
using OfficeOpenXml;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class ExcelToPdfTests
    {
        [Fact]
        public void SaveToPdf_PrintsTheSheetAndKeepsTheXlsx()
        {
            TestSettings.Apply();
            using (var generator = new ExcelToPDFGenerator("R01", "Cartera"))
            {
                generator.Worksheet.Cells["A1"].Value = "Estudiante";
                generator.Worksheet.Cells["B1"].Value = "Saldo";
                generator.Worksheet.Cells["A2"].Value = "Ana Peña";
                generator.Worksheet.Cells["B2"].Value = 1500.25m;
                generator.MarginHorizontal();
                generator.addFooter();

                var pdf = new MemoryStream();
                generator.SaveToPdf().CopyTo(pdf);
                var text = Encoding.GetEncoding(1252).GetString(pdf.ToArray());
                Assert.StartsWith("%PDF", text);
                Assert.Contains("(Ana Peña) Tj", text);
                Assert.Contains("(www.vendor.example) Tj", text);
                // A MediaBox of 792 by 612 points is a landscape letter page, 11 by 8.5 inches at
                // 72 points per inch.
                Assert.Contains("/MediaBox [0 0 792 612]", text);

                // Reading baseStream after SaveToPdf shows that printing leaves the workbook
                // readable under the sheet name given to the constructor.
                using (var xlsx = new ExcelPackage(generator.baseStream))
                    Assert.Equal("Ana Peña", xlsx.Workbook.Worksheets["Cartera"].Cells["A2"].Text);
            }
        }
    }
}
