using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;
using DotNetDBF;

namespace DRAROLIO.Core.IO.DBF
{
    /// <summary>
    /// Builds a DBF file in memory from a list of objects, one column per public property; dispose
    /// it to close the writer and release the stream.
    /// </summary>
    public class DBFGenerator : IDisposable
    {
        private MemoryStream _ms;
        private DBFWriter _file;

        public DBFGenerator()
        {
            _ms = new MemoryStream();
            _file = new DBFWriter();
            // Code page 858 is set before any field or record is added, so every text value is
            // written with this encoding.
            _file.CharEncoding = Encoding.GetEncoding(858);

            this.TextReplacements = new Dictionary<string, string> ();
        }

        public Dictionary<string, string> TextReplacements { get; set; }

        /// <summary>
        /// Call once per instance: each call adds records to the same writer and writes again into
        /// the same stream. includeColumns wins over excludeColumns when both are given.
        /// </summary>
        public void CreateTable<T>(IEnumerable<T> data, string includeColumns = null, string excludeColumns = null)
        {
            /*  lista con las propiedas que serán almacenadas en el archivo*/
            var propertiesInfo = GetProperties(typeof(T), includeColumns, excludeColumns);

            /*  estructura de las  columnas del archivo DBF, esta es el esquema como tal. */
            _file.Fields = propertiesInfo.Select(p => GetDBFColumn(p)).ToArray();

            /*  recorro el objeto con los datos y los comienzo a guardar en el archivo*/
            foreach (var item in data)
                _file.AddRecord(propertiesInfo.Select(p => this.GetDBFValue(item, p)).ToArray());

            /*  Guardar en el Stream de memoria*/
            _file.Write(_ms);
        }

        /// <summary>
        /// A null property value is stored as a null field and a char as a one-letter text; any
        /// other value goes to the writer unchanged, so it has to match the column type made by
        /// GetDBFColumn.
        /// </summary>
        private object GetDBFValue(object item, PropertyInfo prop)
        {
            /*  saca el tipo de dato real de la propiedad.
                Si es un tipo nullable, saca el tipo de dato real que encapsula la funcion 
            */
            var type = prop.PropertyType;
            var nullableType = Nullable.GetUnderlyingType(type);
            var isNullable = nullableType != null;
            if (isNullable) type = nullableType;

            /*  Valida si el valor de la propiedad es nulo*/
            var oValue = prop.GetValue(item);
            if (oValue == null) return null;
            if (type == typeof(char)) return oValue.ToString();

            return oValue;
        }

        /// <summary>
        /// The column name comes from the property name, cut to the ten characters a DBF field
        /// name holds, not from GetFieldDisplay. Any other type,
        /// such as long, Guid or an enum, throws, so a single unsupported property stops the whole
        /// export.
        /// </summary>
        private DBFField GetDBFColumn(PropertyInfo prop)
        {
            /*  saca el tipo de dato real de la propiedad.
                Si es un tipo nullable, saca el tipo de dato real que encapsula la funcion 
            */
            var type = prop.PropertyType;
            var nullableType = Nullable.GetUnderlyingType(type);
            var isNullable = nullableType != null;
            if (isNullable) type = nullableType;
            var name = prop.Name.Length > 10 ? prop.Name.Substring(0, 10) : prop.Name;

            /*  con el tipo de dato de la propiedad, crea la respectiva columna*/
            if (type == typeof(string))
            {
                // Strings get a fixed width of 200 characters.
                return new DBFField(name, NativeDbType.Char, 200, 0);
            }
            else if (type == typeof(int))
            {
                return new DBFField(name, NativeDbType.Numeric, 10, 0);
            }
            else if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
            {
                // decimal, double and float all become a 12-digit column with 2 decimals, for
                // example 1234.567 is written as 1234.57.
                return new DBFField(name, NativeDbType.Double, 12, 2);
            }
            else if (type == typeof(DateTime))
            {
                return new DBFField(name, NativeDbType.Date);
            }
            else if (type == typeof(bool))
            {
                return new DBFField(name, NativeDbType.Logical);
            }
            else if (type == typeof(char))
            {
                return new DBFField(name, NativeDbType.Char, 1, 0);
            }
            else
                throw new Exception("El tipo de dato " + prop.PropertyType.Name + " no está soportado todavía");
        }

        /// <summary>
        /// The names are compared exactly and are case-sensitive, and the list is not trimmed, so
        /// "Id, Name" will not match Name because of the space.
        /// </summary>
        private PropertyInfo[] GetProperties(Type type, string propertiesToInclude, string propertiesToExclude)
        {
            /*  Sacar las propiedades del objeto*/
            List<PropertyInfo> lstProps = new List<PropertyInfo>();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (!string.IsNullOrEmpty(propertiesToInclude))
            {
                var includeCols = propertiesToInclude.Split(new char[] { ',' });
                foreach (var p in props)
                    if (includeCols.Contains(p.Name))
                        lstProps.Add(p);
            }
            else if (!string.IsNullOrEmpty(propertiesToExclude))
            {
                var excludeCols = propertiesToExclude.Split(new char[] { ',' });
                foreach (var p in props)
                    if (!excludeCols.Contains(p.Name))
                        lstProps.Add(p);
            }
            else
                lstProps.AddRange(props);


            return lstProps.ToArray();
        }

        /// <summary>
        /// DisplayName comes before Display(Name), and the result is then passed through
        /// TextReplacements when a key matches.
        /// </summary>
        private string GetFieldDisplay(PropertyInfo prop)
        {
            var fieldName = prop.Name;

            var nameColumn = prop.GetCustomAttribute<DisplayNameAttribute>();
            if (nameColumn != null)
            {
                fieldName = nameColumn.DisplayName;
            }
            else
            {
                var displayColumn = prop.GetCustomAttribute<DisplayAttribute>();
                if (displayColumn != null)
                {
                    fieldName = displayColumn.GetName() ?? prop.Name;
                }
            }

            if (this.TextReplacements.ContainsKey(fieldName))
                fieldName = this.TextReplacements[fieldName];

            return fieldName;
        }

        /// <summary>
        /// Rewinds the stream and returns the stream itself, not a copy, so disposing this
        /// generator also closes the stream that was returned.
        /// </summary>
        public Stream Save()
        {
            _ms.Position = 0;
            return _ms;
        }

        public void Dispose()
        {
            _file.Close();
            _ms.Dispose();
        }
    }
}
