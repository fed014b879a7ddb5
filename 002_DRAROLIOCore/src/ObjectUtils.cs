/*
 * Reflection helpers built on an object's public properties. One maps a type's property names to
 * display labels, optionally filtered by a comma-separated exclude or include list. Another copies
 * an object by binary-serializing it into a memory stream and reading it back. A third turns a
 * typed list into a DataSet holding one table, with one column per property of T.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace DRAROLIO.Core
{
    public static class ObjectUtils
    {
        public static Dictionary<string, string> ToDictionary(this Type type, string excludedColumns = null, string includedColumns = null)
        {
            string[] excluded = new string[] { };
            string[] included = new string[] { };

            // A non-empty exclude list takes priority, so the include list is ignored when both
            // are given. Names match exactly: "Id,,Name" splits to Id and Name, but "Id, Name"
            // yields " Name", which matches no property.
            if (!StringHelpers.IsNullOrEmpty(excludedColumns))
            {
                excluded = excludedColumns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => !excluded.Contains(p.Name))
                    .ToDictionary(p => p.Name, p => GetFieldDisplay(p));
            }
            else if (!StringHelpers.IsNullOrEmpty(includedColumns))
            {
                included = includedColumns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => included.Contains(p.Name))
                .ToDictionary(p => p.Name, p => GetFieldDisplay(p));
            }
            else
            {
                return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .ToDictionary(p => p.Name, p => GetFieldDisplay(p));
            }
        }

        public static string GetFieldDisplay(PropertyInfo prop)
        {
            string field_display = prop.Name;
            // A DisplayName attribute wins. A Display attribute is consulted only when DisplayName
            // is absent, and a null GetName falls back to the property name.
            var display_name_attr = prop.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>();
            if (display_name_attr != null)
                field_display = display_name_attr.DisplayName;
            else
            {
                var display_attr = prop.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
                if (display_attr != null)
                    field_display = display_attr.GetName() ?? prop.Name;
            }
            return field_display;
        }

        public static T DeepClone<T>(this T obj)
        {
            T objResult = default(T);
            using (var objStream = new MemoryStream())
            {
                var objBFormatter = new BinaryFormatter();
                objBFormatter.Serialize(objStream, obj);
                // The stream must be rewound after writing, or Deserialize would start reading at
                // its end.
                objStream.Position = 0;

                objResult = (T)objBFormatter.Deserialize(objStream);
            }

            return objResult;
        }

        public static DataSet ConvertToDataSet<T>(this IList<T> lista)
        {
            // The parameterless GetProperties also returns public static properties, unlike the
            // instance-only lookup in ToDictionary.
            var properties = typeof(T).GetProperties();

            var table = new DataTable();
            table.Columns.AddRange(properties.Select(m => new DataColumn(m.Name)).ToArray());

            foreach (var obj in lista)
            {
                var row = table.NewRow();

                // Only T's properties are read, the columns made above, so a subclass's extra
                // properties are left out.
                foreach (PropertyInfo prop in properties)
                {
                    row[prop.Name] = prop.GetValue(obj);
                }

                table.Rows.Add(row);
            }

            var dataSet = new DataSet();
            dataSet.Tables.Add(table);

            return dataSet;
        }
    }
}
