using OfficeOpenXml;
using System;
using System.Collections.Concurrent;
using System.IO;
using Spire.Xls;
using Spire.License;

namespace DRAROLIO.Core.IO.Excel
{
    /// <summary>
    /// Adds print layout, a footer and PDF conversion to ExcelGenerator. The license key is set
    /// before any Spire workbook is created.
    /// </summary>
    public class ExcelToPDFGenerator : ExcelGenerator, IDisposable
    {
        public ExcelToPDFGenerator(string codigoReporte, string sheetName = "Hoja1", ConcurrentDictionary<string, string> parametros = null) : base(sheetName, parametros)
        {
            CodigoReporte = codigoReporte;
            // The Spire access key is read from configuration at construction time, before
            // SaveToPdf can run.
            string key = Config.GetValue("Spire", "Accesskey");
            LicenseProvider.SetLicenseKey(key);
        }
        /// <summary>
        /// Codigo de reporte que se insertará en el archivo de excel generado
        /// </summary>
        private string CodigoReporte { get; set; }
        public Stream baseStream { get; set; }

        #region auxiliares

        /// <summary>
        /// Metodo se encarga de configurar el pie de pagina para el archivo a generar.
        /// </summary>
        public void addFooter()
        {
            // In footer text, "&9" sets the font size to 9 and "&I" switches to italics.
            Worksheet.HeaderFooter.OddFooter.LeftAlignedText = "&9 www.vendor.example";
            // {0:d} prints the short date in the current culture, so the format depends on the
            // server culture.
            Worksheet.HeaderFooter.OddFooter.RightAlignedText = string.Format("&9 &I Fecha de impresión: {0:d}", DateTime.Today);
        }

        /// <summary>
        /// Metodo que configura los margenes de la hoja de excel a generar
        /// </summary>
        public void MarginHorizontal()
        {
            // The margin values are in inches, and the header margin of 0 leaves room for the
            // footer only.
            base.Worksheet.PrinterSettings.Orientation = eOrientation.Landscape;
            base.Worksheet.PrinterSettings.PaperSize = ePaperSize.Letter;
            base.Worksheet.PrinterSettings.HeaderMargin = 0;
            base.Worksheet.PrinterSettings.TopMargin = (decimal).30;
            base.Worksheet.PrinterSettings.BottomMargin = (decimal).30;
            base.Worksheet.PrinterSettings.FooterMargin = (decimal).20;
            base.Worksheet.PrinterSettings.LeftMargin = (decimal).60;
            base.Worksheet.PrinterSettings.RightMargin = (decimal).60;
        }

        /// <summary>
        /// Metodo que configura los margenes de la hoja de excel a generar
        /// </summary>
        public void MarginVertical()
        {
            base.Worksheet.PrinterSettings.Orientation = eOrientation.Portrait;
            base.Worksheet.PrinterSettings.PaperSize = ePaperSize.Letter;
            base.Worksheet.PrinterSettings.HeaderMargin = 0;
            base.Worksheet.PrinterSettings.TopMargin = (decimal).30;
            base.Worksheet.PrinterSettings.BottomMargin = (decimal).30;
            base.Worksheet.PrinterSettings.FooterMargin = (decimal).20;
            base.Worksheet.PrinterSettings.LeftMargin = (decimal).30;
            base.Worksheet.PrinterSettings.RightMargin = (decimal).30;
        }


        /// <summary>
        /// Metodo que configura los margenes de la hoja de excel a generar
        /// </summary>
        public void MarginHorizontalPequeño()
        {
            base.Worksheet.PrinterSettings.Orientation = eOrientation.Landscape;
            base.Worksheet.PrinterSettings.PaperSize = ePaperSize.Letter;
            base.Worksheet.PrinterSettings.HeaderMargin = 0;
            base.Worksheet.PrinterSettings.TopMargin = (decimal).30;
            base.Worksheet.PrinterSettings.BottomMargin = (decimal).30;
            base.Worksheet.PrinterSettings.FooterMargin = (decimal).20;
            base.Worksheet.PrinterSettings.LeftMargin = (decimal).30;
            base.Worksheet.PrinterSettings.RightMargin = (decimal).30;
        }

        #endregion


        #region convert pdf
        /// <summary>
        /// Libera el paquete de la hoja de calculo y el flujo base generado
        /// </summary>
        public override void Dispose()
        {
            // baseStream is the same stream the base class disposes, and disposing a MemoryStream
            // a second time has no effect.
            base.Dispose();
            if (baseStream != null)
                baseStream.Dispose();
        }
        public Stream SaveToPdf()
        {
            // The workbook is first saved through EPPlus, then loaded into Spire, because the PDF
            // export is done by Spire.
            baseStream = Save();
            Stream output = new MemoryStream();
            Workbook wk = new Workbook();
            // The stream is read as an xlsx (2016) file, which matches the format EPPlus writes.
            wk.LoadFromStream(baseStream, ExcelVersion.Version2016);
            wk.SaveToStream(output, FileFormat.PDF);
            output.Position = 0;
            // Both streams are rewound, so the caller can read the PDF and baseStream can still be
            // read as the xlsx.
            baseStream.Position = 0;
            return output;
        }
        #endregion
    }
}
