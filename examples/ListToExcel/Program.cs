/*
 * Builds two sample payments and sums them, then passes the list to the library's Excel and CSV
 * generators. Both files are saved through a file-hosting service rooted at one folder, and the
 * program prints the total in words and each saved path joined to that folder. The Excel rows
 * below the table are counted from the list's size. Each generator is saved inside its using
 * block, before it is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DRAROLIO.Core;
using DRAROLIO.Core.IO;
using DRAROLIO.Core.IO.Excel;
using DRAROLIO.Core.IO.TextFiles.CSV;

namespace ListToExcel
{
    public class Payment
    {
        [CSVColumn(1, HeaderText = "Estudiante")]
        [DisplayName("Estudiante")]
        public string Student { get; set; }

        [CSVColumn(2, HeaderText = "Fecha", DateTimeFormat = "yyyy-MM-dd")]
        [DisplayName("Fecha")]
        public DateTime Date { get; set; }

        [CSVColumn(3, HeaderText = "Valor")]
        [DisplayName("Valor")]
        public decimal Amount { get; set; }

        [DisplayName("Pagado")]
        public bool Paid { get; set; }
    }

    /// <summary>
    /// Writes a short list of payments to an Excel workbook and a CSV file, with the total in
    /// words, into the folder given as the first argument (default: "output" in the current
    /// folder), and prints where it wrote them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both cultures are set before any value is formatted or converted, so code that reads
            // the current thread's culture sees es-CO.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-CO");
            // A relative argument, or the default "output", is resolved against the current
            // folder, so the printed paths are absolute.
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "output");
            var files = new FileSystemHostingService(folder);

            var payments = new List<Payment>
            {
                new Payment { Student = "Ana Gómez", Date = new DateTime(2024, 3, 1), Amount = 150000m, Paid = true },
                new Payment { Student = "Luis Pérez", Date = new DateTime(2024, 3, 4), Amount = 98500.5m, Paid = false },
            };
            // With the two sample payments the total is 150000 + 98500.5 = 248500.5.
            var total = payments.Sum(p => p.Amount);
            var totalInWords = LocalizationUtils.CurrencyToWords(total);

            string excelPath;
            using (var excel = new ExcelGenerator("Pagos"))
            {
                excel.CreateTable(1, 1, payments);
                // Rows are counted from the list's size, so two payments put the label and the
                // total on row 5 and the words on row 6.
                excel.SetCell(payments.Count + 3, 1, "Total");
                excel.SetCell(payments.Count + 3, 3, total);
                excel.SetCell(payments.Count + 4, 1, totalInWords);
                // Save is called before the using block ends and disposes the generator.
                excelPath = files.SaveFile("pagos.xlsx", excel.Save());
            }

            string csvPath;
            // Paid carries no CSVColumn attribute, unlike the other three properties; the result
            // is disposable and is saved before the block disposes it.
            using (var csv = new CSVTextFileGenerator<Payment>(';', true).Generate(payments))
            {
                csvPath = files.SaveFile("pagos.csv", csv);
            }

            Console.WriteLine("Total: " + totalInWords);
            Console.WriteLine("Excel: " + Path.Combine(folder, excelPath));
            Console.WriteLine("CSV:   " + Path.Combine(folder, csvPath));
            return 0;
        }
    }
}
