using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table;
using DRAROLIO.Core.Data;
using DRAROLIO.Core.Web.Mvc.Attributes;
using DRAROLIO.Core.Web.Mvc.Attributes.Validation;

namespace DRAROLIO.Core.IO.Excel {
    /// <summary>
    /// Builds one workbook in memory with a single starting worksheet. Save returns the internal
    /// stream, and Dispose releases both the package and that stream.
    /// </summary>
    public class ExcelGenerator : IDisposable {
        private MemoryStream _stream;
        private ExcelPackage _package;
        private ExcelWorksheet _sheet;
        /// <summary>
        /// When parametros is given, that same dictionary is used as TextReplacements for header
        /// titles.
        /// </summary>
        public ExcelGenerator(string sheetName = "Hoja1", ConcurrentDictionary<string, string> parametros = null) {
            _stream = new MemoryStream();
            _package = new ExcelPackage();
            _sheet = _package.Workbook.Worksheets.Add(sheetName);
            TextReplacements = new Dictionary<string, string>();
            if (parametros != null) {
                TextReplacements = parametros;
            }
        }
        public IDictionary<string, string> TextReplacements { get; set; }
        public ExcelWorksheets Worksheets {
            get {
                return _package.Workbook.Worksheets;
            }
        }
        public ExcelWorksheet Worksheet {
            get {
                return _sheet;
            }
            set {
                _sheet = value;
            }
        }
        /// <summary>
        /// Da formato de tabla de datos al rango especificado
        /// </summary>
        /// <param name="range">Rango de celdas</param>
        /// <param name="includeHeader">Si se incluiran títulos</param>
        public void FormatAsTable(ExcelRange range, bool includeHeader = true) {
            // The table name combines the sheet index with the table count plus one. For example,
            // the second table on sheet 1 is named "table12".
            var table = range.Worksheet.Tables.Add(range, "table" + range.Worksheet.Index.ToString() + (range.Worksheet.Tables.Count + 1).ToString());
            table.ShowHeader = includeHeader;
            table.ShowTotal = false;
            table.TableStyle = TableStyles.Medium2;
        }
        /// <summary>
        /// Da formato de tabla de datos al rango especificado
        /// </summary>
        /// <param name="rowStart">Fila donde comienza la tabla</param>
        /// <param name="columnStart">Columna donde comienza la tabla</param>
        /// <param name="rowEnd">Fila donde finaliza la tabla</param>
        /// <param name="columnEnd">Columna donde finaliza la tabla</param>
        /// <param name="includeHeader">Si se incluiran títulos</param>
        public void FormatAsTableDRAROLIO(int rowStart, int columnStart, int rowEnd, int columnEnd, bool includeHeader = false) {
            // rowR counts rows from the top of the block. With a header, the first data row gets
            // 1, so the shading starts on the second data row. Without a header, the first row
            // gets 0 and is shaded. Either way the rows alternate.
            int rowR = includeHeader ? 1 : 0;
            for (int row = rowStart; row <= rowEnd; row++) {
                for (int col = columnStart; col <= columnEnd; col++) {
                    ExcelRange cellStyle = Worksheet.Cells[row, col];

                    if (includeHeader && row == rowStart) {
                        SetBackground(cellStyle, "#5B9BD5", ExcelFillStyle.Solid);
                        cellStyle.Style.Font.Color.SetColor(ColorTranslator.FromHtml("#FFF"));
                        SetBorder(cellStyle, ExcelBorderStyle.Thin, "#5B9BD5");
                        cellStyle.Style.Font.Bold = true;
                    }
                    else {
                        if (rowR % 2 == 0) {
                            SetBackground(cellStyle, "#DDEBF7", ExcelFillStyle.Solid);
                        }
                    }
                }
                rowR++;
            }
            // The outer border is applied last, so its colour overrides the header cells' own
            // border on the edges.
            SetBorder(Worksheet.Cells[rowStart, columnStart, rowEnd, columnEnd], ExcelBorderStyle.Thin, "#9BC2E6");
        }

        public void SetBackground(ExcelRange range, string colorHex, ExcelFillStyle style = ExcelFillStyle.Solid) {
            // The fill pattern must be set before a background colour is accepted.
            range.Style.Fill.PatternType = style;
            range.Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(colorHex));
        }

        public void SetBorder(ExcelRange range, ExcelBorderStyle style = ExcelBorderStyle.Thin, string color = "#000") {
            var colorBorder = System.Drawing.ColorTranslator.FromHtml(color);
            range.Style.Border.Top.Style = style;
            range.Style.Border.Top.Color.SetColor(colorBorder);
            range.Style.Border.Right.Style = style;
            range.Style.Border.Right.Color.SetColor(colorBorder);
            range.Style.Border.Bottom.Style = style;
            range.Style.Border.Bottom.Color.SetColor(colorBorder);
            range.Style.Border.Left.Style = style;
            range.Style.Border.Left.Color.SetColor(colorBorder);
        }
        /// <summary>
        /// Establece el valor de la celda indicada
        /// </summary>
        /// <typeparam name="T">Tipo del elemento a establecer</typeparam>
        /// <param name="row">Fila de la celda</param>
        /// <param name="column">Columna de la celda</param>
        /// <param name="value">Valor</param>
        /// <param name="otherType">Otro tipo sin incluir el .NET, para determinar el formato a usar</param>
        public void SetCell<T>(int row, int column, T value, string otherType = null) {
            // The format is chosen from the compile-time type T, not from the runtime type of the
            // value.
            _sheet.Cells[row, column].Value = value;
            _sheet.Cells[row, column].Style.Numberformat.Format = GetAutoNumberFormat(typeof(T), otherType);
        }
        /// <summary>
        /// Establece el valor de la celda indicada
        /// </summary>
        /// <param name="row">Fila de la celda</param>
        /// <param name="column">Columna de la celda</param>
        /// <param name="value">Valor</param>
        /// <param name="type">Tipo del elemento a usar</param>
        /// <param name="otherType">Otro tipo sin incluir el .NET, para determinar el formato a usar</param>
        public void SetCell(int row, int column, object value, Type type, string otherType) {
            _sheet.Cells[row, column].Value = value;
            _sheet.Cells[row, column].Style.Numberformat.Format = GetAutoNumberFormat(type, otherType);
        }
        /// <summary>
        /// Crea una tabla en la posición indicada
        /// </summary>
        /// <typeparam name="T">Tipo de la colección a usar</typeparam>
        /// <param name="startRow">Fila inicial de la tabla</param>
        /// <param name="startColumn">Columna inicial de la tabla</param>
        /// <param name="data">Colección a usar para poblar la tabla</param>
        /// <param name="includeColumns">Propiedades límites a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="excludeColumns">Propiedades excluidas a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="includeHeader">Si se incluiran títulos</param>
        public void CreateTable<T>(int startRow, int startColumn, IEnumerable<T> data, string includeColumns = null, string excludeColumns = null, bool includeHeader = true) {
            // Filtering is done while the DataTable is built, so the DataTable overload is given
            // no filters of its own.
            CreateTable(startRow, startColumn, ToDataTable(data, includeColumns, excludeColumns), null, null, includeHeader);
        }
        /// <summary>
        /// Crea una tabla en la posición indicada mediante un DataTable
        /// </summary>
        /// <param name="startRow">Fila inicial de la tabla</param>
        /// <param name="startColumn">Columna inicial de la tabla</param>
        /// <param name="data">Tabla a usar para poblar la tabla</param>
        /// <param name="includeColumns">Propiedades límites a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="excludeColumns">Propiedades excluidas a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="includeHeader">Si se incluye título</param>
        public void CreateTable(int startRow, int startColumn, DataTable data, string includeColumns = null, string excludeColumns = null, bool includeHeader = true) {
            // FilterDataTable removes columns from the table it is given, so after this call data
            // and table are the same filtered object.
            DataTable table = FilterDataTable(data, includeColumns, excludeColumns);

            if (table.Columns.Count > 0) {
                // LoadFromDataTable writes the captions as headers when includeHeader is true, and
                // applies the Medium2 style.
                ExcelRangeBase r = _sheet.Cells[startRow, startColumn].LoadFromDataTable(table, includeHeader, TableStyles.Medium2);

                foreach (DataColumn col in data.Columns) {
                    // Skip the header row so that the number formats land on the data cells only.
                    int rowR = startRow + (includeHeader ? 1 : 0);

                    ExcelRange rango = _sheet.Cells[rowR, startColumn + col.Ordinal, rowR + Math.Max(data.Rows.Count - 1, 0), startColumn + col.Ordinal];
                    // The UI hint and decimal places exist only on columns created by ToDataTable;
                    // other columns get the plain format for their type.
                    rango.Style.Numberformat.Format = GetAutoNumberFormat(col.DataType, (col is ExcelColumn) ? (col as ExcelColumn).GetFieldUIHint() : null, (col is ExcelColumn) ? (col as ExcelColumn).DecimalPlaces : null);
                    if (col.DataType == typeof(Boolean)) {
                        foreach (ExcelRangeBase cell in rango) {
                            ExcelRangeBase rangeVals = cell;
                            // After the formats are set, booleans are replaced by the text "Sí" or
                            // "No". Only cells that still hold a bool are changed.
                            if (rangeVals.Value != null && rangeVals.Value.GetType() == typeof(Boolean))
                                rangeVals.Value = ((Boolean)(rangeVals.Value) == true) ? "Sí" : "No";

                        }
                    } 
                     
                }
                // Column widths are limited to the range 15.70 to 120.70 so that very short or
                // very long content keeps a readable width.
                r.AutoFitColumns(15.70, 120.70);
                r.Style.WrapText = true;
            }
        }

        /// <summary>
        /// Crea una tabla en la posición indicada mediante un DataTable
        /// </summary>
        /// <param name="startRow">Fila inicial de la tabla</param>
        /// <param name="startColumn">Columna inicial de la tabla</param>
        /// <param name="data">Tabla a usar para poblar la tabla</param>
        /// <param name="descriptor">Columnas descriptoras a utilizar</param>
        /// <param name="includeColumns">Propiedades límites a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="excludeColumns">Propiedades excluidas a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="includeHeader">Si se incluye título</param>
        public void CreateTable(int startRow, int startColumn, DataTable data, Type descriptor, string includeColumns = null, string excludeColumns = null, bool includeHeader = true) {
            DataTable table = FilterDataTable(data, includeColumns, excludeColumns);

            if (table.Columns.Count > 0) {
                ExcelRangeBase r = _sheet.Cells[startRow, startColumn].LoadFromDataTable(table, includeHeader, TableStyles.Medium2);

                foreach (DataColumn col in data.Columns) {
                    int rowR = startRow + (includeHeader ? 1 : 0);
                    ExcelRange rango = _sheet.Cells[rowR, startColumn + col.Ordinal, rowR + Math.Max(data.Rows.Count - 1, 0), startColumn + col.Ordinal];
                    rango.Style.Numberformat.Format = GetAutoNumberFormat(col.DataType);

                    if (col.DataType == typeof(Boolean)) {
                        foreach (ExcelRangeBase cell in rango) {
                            ExcelRangeBase rangeVals = cell;

                            if (rangeVals.Value != null && rangeVals.Value.GetType() == typeof(Boolean))
                                rangeVals.Value = ((Boolean)(rangeVals.Value) == true) ? "Sí" : "No";
                        }
                    }
                }
                r.AutoFitColumns(15.70, 120.70);
                r.Style.WrapText = true;
            }
        }

        /// <summary>
        /// Agrega una fila de titulos
        /// </summary>
        /// <typeparam name="T">Tipo de la colección a usar</typeparam>
        /// <param name="index">Indice de fila en la que se establecen</param>
        /// <param name="startColumn">Columna de inicio de titulos</param>
        /// <param name="includeColumns">Propiedades límites a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="excludeColumns">Propiedades excluidas a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        public void CreateHeadersRow<T>(int index, int startColumn, string includeColumns = null, string excludeColumns = null) {
            // With no include list, the titles follow the reflection order of the properties.
            PropertyInfo[] properties = GetProperties(typeof(T), includeColumns, excludeColumns);
            int i = startColumn;
            foreach (PropertyInfo prop in properties) {
                string display = GetFieldDisplay(prop);
                _sheet.Cells[index, i].Value = display;
                i++;
            }
            // The filter range always covers at least one cell, even when there are no properties,
            // through Math.Max.
            _sheet.Cells[index, startColumn, index, startColumn + Math.Max(properties.Length - 1, 0)].AutoFilter = true;
        }

        #region Auxiliares
        /// <summary>
        /// Filtra las columnas de un DataTable
        /// </summary>
        /// <param name="table">Tabla a usar</param>
        /// <param name="propertiesToInclude">Cadena con los nombres en comas o nulo</param>
        /// <param name="propertiesToExclude">Cadena con los nombres en comas o nulo</param>
        /// <returns></returns>
        private DataTable FilterDataTable(DataTable table, string propertiesToInclude, string propertiesToExclude) {
            List<string> columnsToRemove = new List<string>();
            if (!string.IsNullOrEmpty(propertiesToInclude)) {
                string[] names = propertiesToInclude.Split(new char[] { ',' });

                foreach (DataColumn col in table.Columns) {
                    if (!names.Contains(col.ColumnName))
                        columnsToRemove.Add(col.ColumnName);
                }
            }
            else if (!string.IsNullOrEmpty(propertiesToExclude)) {
                string[] names = propertiesToExclude.Split(new char[] { ',' });

                foreach (DataColumn col in table.Columns) {
                    if (names.Contains(col.ColumnName))
                        columnsToRemove.Add(col.ColumnName);
                }
            }

            foreach (string columnName in columnsToRemove) {
                // The columns are removed after the loop, because a collection cannot be changed
                // while it is being enumerated.
                table.Columns.Remove(columnName);
            }

            return table;
        }

        /// <summary>
        /// Obtiene una lista de tipo PropertyInfo, a partir de una cadena con los nombres de propiedades
        /// </summary>
        /// <param name="type">Tipo al que pertenecen las propiedades</param>
        /// <param name="propertiesToInclude">Cadena con los nombres de las propiedades separados por comas</param>
        /// <param name="propertiesToExclude">Cadena con los nombres de las propiedades separados por comas</param>
        /// <returns>PropertyInfo[]</returns>
        private PropertyInfo[] GetProperties(Type type, string propertiesToInclude, string propertiesToExclude) {
            var props = new List<PropertyInfo>();
            PropertyInfo[] propsCollection = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (!string.IsNullOrEmpty(propertiesToInclude)) {
                string[] names = propertiesToInclude.Split(new char[] { ',' });
                foreach (string prop in names) {
                    // Keeps the order of the include list, skips names the type does not have, and
                    // drops duplicates.
                    if (propsCollection.Any(m => m.Name == prop) && !props.Any(m => m.Name == prop))
                        props.Add(propsCollection.First(m => m.Name == prop));
                }
            }
            else if (!string.IsNullOrEmpty(propertiesToExclude)) {
                string[] names = propertiesToExclude.Split(new char[] { ',' });
                foreach (PropertyInfo prop in propsCollection) {
                    if (!names.Contains(prop.Name))
                        props.Add(prop);
                }
            }
            else props.AddRange(propsCollection);

            return props.ToArray();
        }

        /// <summary>
        /// Obtiene el nombre de titulo de una propiedad
        /// </summary>
        /// <param name="prop">Propiedad a usar</param>
        /// <returns>Titulo de la propiedad</returns>
        public string GetFieldDisplay(PropertyInfo prop) {
            string title = prop.Name;

            // DisplayName takes priority over Display(Name). Titles are then passed through the
            // replacement dictionary unless IgnoreCustomText is present.
            var attDisplay = prop.GetCustomAttribute<DisplayNameAttribute>();
            if (attDisplay != null) {
                title = attDisplay.DisplayName;
            }
            else {
                var attDisplay2 = prop.GetCustomAttribute<DisplayAttribute>();
                if (attDisplay2 != null) {
                    title = attDisplay2.GetName() ?? prop.Name;
                }
            }
            IgnoreCustomTextAttribute attIgnoreCustomText = prop.GetCustomAttribute<IgnoreCustomTextAttribute>();

            if (attIgnoreCustomText == null) {
                title = CustomText(title);
            }
             

            return title;
        }

        /// <summary>
        /// Reemplaza el titulo de un campo segun el diccionario especificado al inicio
        /// </summary>
        /// <param name="nombre">Título original</param>
        /// <returns></returns>
        public string CustomText(string nombre) {
            var text = nombre;
            if (TextReplacements != null) {
                // Keys are matched without regard to case. kvp.Key is null when nothing matches,
                // because a default KeyValuePair has a null key.
                var kvp = TextReplacements.FirstOrDefault(m => m.Key.ToLower() == nombre.ToLower());
                if (kvp.Key != null) {
                    text = TextReplacements[kvp.Key];
                    // Keeps the casing of the original title. For example, with "ID"→"Code" the
                    // result is "CODE", and with "id" it is "code". Mixed-case titles keep the
                    // replacement as it is.
                    if (nombre.All(c => char.IsUpper(c) || char.IsSeparator(c)))
                        text = text.ToUpper();
                    else if (nombre.All(c => char.IsLower(c) || char.IsSeparator(c)))
                        text = text.ToLower();
                }
            }
            return text;
        }

        /// <summary>
        /// Obtiene el formato a usar para un tipo especificado
        /// </summary>
        /// <param name="type">Tipo a usar</param>
        /// <returns>Formato a usar</returns>
        public string GetAutoNumberFormat(Type type, string otherType = null, int? decimalPlaces = null) {
            // Any type not listed below gets "General". Nullable types are not matched here, so
            // callers pass underlying types, as ExcelColumn does.
            string format = "General";
            if (type == typeof(int)) format = "0";
            else if (type == typeof(uint)) format = "0";
            else if (type == typeof(long)) format = "0";
            else if (type == typeof(ulong)) format = "0";
            else if (type == typeof(short)) format = "0";
            else if (type == typeof(ushort)) format = "0";
            else if (type == typeof(decimal) && otherType != null && otherType == "Currency") {
                var symbol = System.Globalization.NumberFormatInfo.CurrentInfo.CurrencySymbol;
                if (symbol == "NAƒ")
                {
                    // Wrapping the symbol in double quotes makes the format treat it as literal
                    // text.
                    symbol = "\"" + symbol + "\"";
                }
                // For example, with the symbol "$" and 2 decimals the format is "$ #,##0.00".
                format = symbol + " #,##0" + (LocalizationUtils.GetDecimalsPlaces() != 0? "." + new String('0', LocalizationUtils.GetDecimalsPlaces()): "");
            }
            else if ((type == typeof(decimal) || type == typeof(float) || type == typeof(double)) && decimalPlaces != null) format = "0" + (decimalPlaces.Value != 0 ? "." : null) + new String('0', decimalPlaces.Value);
            else if ((type == typeof(decimal) || type == typeof(float) || type == typeof(double)) && decimalPlaces == null) format = "0" + (LocalizationUtils.GetDecimalsPlaces() != 0 ? "." + new String('0', LocalizationUtils.GetDecimalsPlaces()) : "");
            else if (type == typeof(DateTime) && otherType != null && otherType == "DateWhitHour") format = "dd/mm/yyyy hh:mm";
            else if (type == typeof(DateTime)) format = "dd/MM/yyyy";
            else if (type == typeof(string)) format = "@";

            return format;
        }

        /// <summary>
        /// Convierte una colección a un DataTable
        /// </summary>
        /// <typeparam name="T">Tipo de la colección a convertir</typeparam>
        /// <param name="data">Coleccion de datos a usar</param>
        /// <param name="propertiesToInclude">Propiedades límites a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <param name="propertiesToExclude">Propiedades excluidas a usar (Se establecen separadas por comas y coinciden con el nombre de las propiedades)</param>
        /// <returns>DataTable a usar</returns>
        public DataTable ToDataTable<T>(IEnumerable<T> data, string propertiesToInclude, string propertiesToExclude) {

            // The runtime type of the first item is used, so its extra properties become columns.
            // Every item must have those properties, or GetValue will fail.
            Type type = (data.FirstOrDefault() != null ? data.FirstOrDefault().GetType() : null) ?? typeof(T);
            var tables = _sheet.Tables;
            // The name is made unique among the sheet's existing tables by adding a counter. For
            // example, "Item_1" becomes "Item_1_0", then "Item_1_1".
            string tName = type.Name + "_" + _sheet.Index.ToString();
            int c = 0;
            while (tables.Any(t => t.Name == tName)) {
                tName = type.Name + "_" + _sheet.Index.ToString() + "_" + c.ToString();
                c++;
            }
            DataTable table = new DataTable(tName);
            PropertyInfo[] props = GetProperties(type, propertiesToInclude, propertiesToExclude);
            List<string> usedColumns = new List<string>();

            Dictionary<string, Tuple<Type, object>> additionalProperties = null;
            // Additional properties are taken from the first item to define the columns. Each row
            // later reads them from its own item, so all items must share the same keys.
            if (type.IsSubclassOf(typeof(BaseViewModel)) && data.Count() > 0) {
                additionalProperties = (data.First() as BaseViewModel)._additionalProperties;
            }

            foreach (PropertyInfo prop in props) {
                string fieldDisplay = GetFieldDisplay(prop);
                ExcelColumn newColExc = new ExcelColumn(prop);
                // The column is added to the table before the decimal places are configured, as in
                // the order shown.
                table.Columns.Add(newColExc);
                //se busca atributo de decimales a partir de la data de algun elemento
                newColExc.ConfigureDecimalPlaces(data.FirstOrDefault());
                // Repeated titles get a count suffix (compared without case). For example, a
                // second "Total" becomes "Total (1)", and a third becomes "Total (2)".
                newColExc.Caption = fieldDisplay + (usedColumns.Contains(fieldDisplay.ToLower()) ? " (" + usedColumns.Count(d => d == fieldDisplay.ToLower()).ToString() + ")" : "");
                usedColumns.Add(fieldDisplay.ToLower());
            }
              
            if (additionalProperties != null) {
                foreach (var val in additionalProperties) {
                    string fieldDisplay = val.Key;
                    var column = table.Columns.Add(val.Key, val.Value.Item1);
                    column.Caption = fieldDisplay + (usedColumns.Contains(fieldDisplay.ToLower()) ? " (" + usedColumns.Count(d => d == fieldDisplay.ToLower()).ToString() + ")" : "");
                    usedColumns.Add(fieldDisplay.ToLower());
                     
                }
            }

            foreach (T item in data) {
                DataRow dr = table.NewRow();

                foreach (PropertyInfo prop in props)
                    dr[prop.Name] = prop.GetValue(item) ?? DBNull.Value;

                if (additionalProperties != null) {
                    additionalProperties = (item as BaseViewModel)._additionalProperties;
                    foreach (var val in additionalProperties ) {
                        dr[val.Key] = val.Value.Item2 ?? DBNull.Value;
                       
                    }
                        
                    
                }
                table.Rows.Add(dr);
            }

            return table;
        }
        public OfficeOpenXml.Drawing.ExcelPicture AddPicture(Image img, int row, int column, int width, int Height) {
            // A GUID name avoids clashes between drawings on the same sheet.
            var excelImage = Worksheet.Drawings.AddPicture(Guid.NewGuid().ToString(), img);
            // From.Row and From.Column are zero-based anchors, unlike the one-based cell indexes
            // used elsewhere.
            excelImage.From.Column = column;
            excelImage.From.Row = row;
            excelImage.SetSize(width, Height);
            return excelImage;
        }
        #endregion
        /// <summary>
        /// Guarda la hoja de calculo en formato de flujo
        /// </summary>
        /// <returns></returns>
        public Stream Save() {
            // Each call writes the package into the same internal stream, then rewinds it. The
            // caller must not dispose the returned stream, because Dispose does that.
            _package.SaveAs(_stream);
            _stream.Position = 0;

            return _stream;
        }
        public virtual void Dispose() {
            _package.Dispose();
            _stream.Dispose();
        }
    }

    internal class ExcelColumn: DataColumn {
        /// <summary>
        /// Nullable properties are stored by their underlying type, because a DataColumn cannot
        /// have a Nullable type. This also lets GetAutoNumberFormat match them.
        /// </summary>
        public ExcelColumn(PropertyInfo prop) : base(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType) {
            this.Property = prop;
        }
        public PropertyInfo Property { get; set; }
        public int? DecimalPlaces { get; set; }
        public string GetFieldUIHint() {
            string UIHint = null;
             
            var attUIHint = Property.GetCustomAttribute<UIHintAttribute>();
            if (attUIHint != null) {
                UIHint = attUIHint.UIHint;
            } 
             

            return UIHint;
        }
        /// <summary>
        /// Configura el atributo de decimales
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public void ConfigureDecimalPlaces<T>(T obj) {
            // With no sample item, DecimalPlaces is left as it was, and a new column starts with
            // null.
            if(obj == null ) return;
            int? decimals = null;
            var attributeDecimals = Property.GetCustomAttribute<DecimalesNotaAttribute>();
            if(attributeDecimals != null) {
                // The attribute names another property on the same object that holds the number of
                // decimals.
                var propName = attributeDecimals.GetPropiedadDecimales;
                PropertyInfo[] propsCollection = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                if (propsCollection.Any(m => m.Name == propName)) {
                    // The decimal count is taken from this one sample object, so it applies to
                    // every row of the column.
                    decimals = (int?)propsCollection.First(m => m.Name == propName).GetValue(obj);
                }
            }
            this.DecimalPlaces =  decimals;
        }
    }
}
