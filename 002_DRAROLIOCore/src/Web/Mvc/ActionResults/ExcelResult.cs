/*
 * Turns a typed sequence or a DataTable into a single-sheet spreadsheet for an MVC file download.
 * The workbook is built and saved into a stream in the constructor, so WriteFile only rewinds that
 * stream and copies it to the response.
 */
using DRAROLIO.Core.IO.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace DRAROLIO.Core.Web.Mvc.ActionResults
{
    public class ExcelResult<T> : FileResult
    {
        ExcelGenerator generator;
        string includedColumns;
        string excludedColumns;
        Stream stream;

        public ExcelResult(string fileName, IEnumerable<T> data, string includedColumns = null, string excludedColumns = null, IDictionary<string, string> textReplacements = null) : base("application/vnd.ms-excel")
        {
            generator = new ExcelGenerator("Hoja1");
            if (textReplacements != null) generator.TextReplacements = textReplacements;
            this.includedColumns = includedColumns;
            this.excludedColumns = excludedColumns;
            this.FileDownloadName = fileName;

            // A null or empty sequence skips table creation, so the download is a workbook with a
            // blank sheet; Count() enumerates the sequence once here before CreateTable reads it
            // again.
            if (data != null && data.Count() > 0)
            {
                generator.CreateTable(1, 1, data, includedColumns, excludedColumns);
            }

            stream = generator.Save();            
        }

        public ExcelResult(string fileName, DataTable data, string includedColumns = null, string excludedColumns = null) : base("application/vnd.ms-excel")
        {
            generator = new ExcelGenerator("Hoja1");
            this.includedColumns = includedColumns;
            this.excludedColumns = excludedColumns;
            this.FileDownloadName = fileName;
            // The DataTable is passed to CreateTable as given, with no null or empty check.
            generator.CreateTable(1, 1, data, includedColumns, excludedColumns);

            stream = generator.Save();
        }

        protected override void WriteFile(HttpResponseBase response)
        {
            // Clearing drops any output already buffered so the file bytes form the whole body;
            // rewinding makes the copy start at the first byte whatever position Save left.
            response.ClearContent();
            stream.Position = 0;
            stream.CopyTo(response.OutputStream);
            response.Flush();
        }
    }
}
