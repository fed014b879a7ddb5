/*
 * Checks the Excel export in four parts. ExcelGenerator turns a list into a titled, formatted
 * worksheet, ToDataTable applies its title rules and GetAutoNumberFormat picks number formats.
 * ExcelResult writes a workbook into an HTTP response. Workbooks are read back through
 * ExcelPackage from the saved stream, and the fake controller, context and response give
 * ExcelResult just enough MVC to run without a web server.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using DRAROLIO.Core.IO.Excel;
using DRAROLIO.Core.Web.Mvc.ActionResults;
using DRAROLIO.Core.Web.Mvc.Attributes;
using OfficeOpenXml;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class ExcelTests
    {
        public class Sale
        {
            [DisplayName("Cliente")]
            public string Customer { get; set; }

            public DateTime Date { get; set; }

            [UIHint("Currency")]
            public decimal Amount { get; set; }

            public bool Paid { get; set; }

            public int? Units { get; set; }
        }

        /// <summary>
        /// The titles differ only in case or in attributes, which drives replacement,
        /// IgnoreCustomText and the numbering of repeats.
        /// </summary>
        public class Totals
        {
            [Display(Name = "Total")]
            public decimal First { get; set; }

            [DisplayName("TOTAL")]
            public decimal Second { get; set; }

            [DisplayName("Total")]
            [IgnoreCustomText]
            public decimal Third { get; set; }

            [DisplayName("suma")]
            public decimal Fourth { get; set; }

            [DisplayName("id")]
            public int Id { get; set; }

            [Display(Order = 1)]
            public decimal Extra { get; set; }
        }

        private static readonly List<Sale> Sales = new List<Sale>
        {
            new Sale { Customer = "Ana", Date = new DateTime(2024, 3, 1), Amount = 1500.5m, Paid = true, Units = 2 },
            new Sale { Customer = "Luis", Date = new DateTime(2024, 3, 2), Amount = 80m, Paid = false },
        };

        [Fact]
        public void CreateTable_WritesTitlesValuesAndFormats()
        {
            using (var generator = new ExcelGenerator("Ventas"))
            {
                // The table starts at row 1, column 1, with headers on row 1 and data from row 2;
                // Units is excluded, so column 5 stays empty.
                generator.CreateTable(1, 1, Sales, excludeColumns: "Units");
                using (var package = new ExcelPackage(generator.Save()))
                {
                    var sheet = package.Workbook.Worksheets["Ventas"];
                    Assert.Equal("Cliente", sheet.Cells[1, 1].Text);
                    // With no display attribute the property name is the title.
                    Assert.Equal("Paid", sheet.Cells[1, 4].Text);
                    Assert.Null(sheet.Cells[1, 5].Value);
                    Assert.Equal("Ana", sheet.Cells[2, 1].Value);
                    Assert.Equal(1500.5, Convert.ToDouble(sheet.Cells[2, 3].Value));
                    // Booleans are written as Sí and No.
                    Assert.Equal("Sí", sheet.Cells[2, 4].Value);
                    Assert.Equal("No", sheet.Cells[3, 4].Value);
                    // Dates get dd/MM/yyyy and strings the text format @.
                    Assert.Equal("dd/MM/yyyy", sheet.Cells[2, 2].Style.Numberformat.Format);
                    Assert.Equal("@", sheet.Cells[2, 1].Style.Numberformat.Format);
                }
            }
        }

        [Fact]
        public void Titles_AreReplacedKeepingCaseAndRepeatedOnesGetASuffix()
        {
            using (var generator = new ExcelGenerator())
            {
                // Replacement keys match titles whatever their case, and the result takes the
                // title's case: Total becomes Suma, TOTAL becomes SUMA and id becomes code.
                generator.TextReplacements = new Dictionary<string, string> { ["Total"] = "Suma", ["Id"] = "Code" };
                var table = generator.ToDataTable(new List<Totals> { new Totals() }, null, null);

                Assert.Equal("Suma", table.Columns["First"].Caption);
                // Titles equal but for case count as repeats: the first keeps its text and later
                // ones get (1), (2) in property order, so SUMA and the title suma are numbered.
                Assert.Equal("SUMA (1)", table.Columns["Second"].Caption);
                // IgnoreCustomText keeps Total as it is, and it is not numbered as a repeat of
                // Suma.
                Assert.Equal("Total", table.Columns["Third"].Caption);
                Assert.Equal("suma (2)", table.Columns["Fourth"].Caption);
                Assert.Equal("code", table.Columns["Id"].Caption);
                // Display with only Order gives no title, so the property name is used.
                Assert.Equal("Extra", table.Columns["Extra"].Caption);
            }
        }

        [Fact]
        public void GetAutoNumberFormat_FollowsTheTypeHintAndCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                using (var generator = new ExcelGenerator())
                {
                    Assert.Equal("0", generator.GetAutoNumberFormat(typeof(long)));
                    // Under en-US the Currency hint gives a dollar format with a thousands
                    // separator and two decimals.
                    Assert.Equal("$ #,##0.00", generator.GetAutoNumberFormat(typeof(decimal), "Currency"));
                    // A given decimal count sets the zeros after the point and 0 drops the point;
                    // float with no count gets two.
                    Assert.Equal("0.000", generator.GetAutoNumberFormat(typeof(double), null, 3));
                    Assert.Equal("0", generator.GetAutoNumberFormat(typeof(decimal), null, 0));
                    Assert.Equal("0.00", generator.GetAutoNumberFormat(typeof(float)));
                    // The hint DateWhitHour is matched as written.
                    Assert.Equal("dd/mm/yyyy hh:mm", generator.GetAutoNumberFormat(typeof(DateTime), "DateWhitHour"));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void ExcelResult_WritesTheWorkbookAsADownload()
        {
            var response = new FakeResponse();
            var context = new ControllerContext(new FakeHttpContext(response), new RouteData(), new FakeController());

            // includedColumns is a comma-separated list, so the sheet has only the Cliente and
            // Amount columns.
            new ExcelResult<Sale>("ventas.xlsx", Sales, includedColumns: "Customer,Amount").ExecuteResult(context);

            Assert.Equal("application/vnd.ms-excel", response.ContentType);
            Assert.Contains("ventas.xlsx", response.Headers["Content-Disposition"]);
            // Position is set to 0 so that ExcelPackage reads from the start of what was written.
            response.OutputStream.Position = 0;
            using (var package = new ExcelPackage(response.OutputStream))
            {
                // No sheet name was given, so the sheet is Hoja1, and the second sale lands on row
                // 3 under the header.
                var sheet = package.Workbook.Worksheets["Hoja1"];
                Assert.Equal("Cliente", sheet.Cells[1, 1].Text);
                Assert.Equal("Amount", sheet.Cells[1, 2].Text);
                Assert.Equal("Luis", sheet.Cells[3, 1].Value);
            }
        }

        /// <summary>
        /// ControllerContext needs a controller instance, and an empty one is enough.
        /// </summary>
        private class FakeController : Controller
        {
        }

        /// <summary>
        /// Only Response is overridden; the other HttpContextBase members keep the base behaviour,
        /// which throws NotImplementedException.
        /// </summary>
        private class FakeHttpContext : HttpContextBase
        {
            private readonly HttpResponseBase response;

            public FakeHttpContext(HttpResponseBase response)
            {
                this.response = response;
            }

            public override HttpResponseBase Response => response;
        }

        private class FakeResponse : HttpResponseBase
        {
            private readonly MemoryStream output = new MemoryStream();
            private readonly NameValueCollection headers = new NameValueCollection();

            public override string ContentType { get; set; }
            public override Stream OutputStream => output;
            public override NameValueCollection Headers => headers;
            /// <summary>
            /// AddHeader stores into Headers so that the test can read Content-Disposition back.
            /// </summary>
            public override void AddHeader(string name, string value) => headers[name] = value;
            /// <summary>
            /// ClearContent empties the buffer and Flush does nothing, so the written workbook
            /// stays in memory to be read.
            /// </summary>
            public override void ClearContent() => output.SetLength(0);
            public override void Flush() { }
        }
    }
}
