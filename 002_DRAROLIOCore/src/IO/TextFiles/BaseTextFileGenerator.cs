/*
 * Base for generators that write a list of T as a text file. A subclass implements Generate and
 * uses GetProperties to pick and order the columns, and GenerateAsText reads the resulting stream
 * back as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace DRAROLIO.Core.IO.TextFiles
{
    public abstract class BaseTextFileGenerator<T> where T : class, new()
    {
        private Encoding _encoding = Encoding.UTF8;

        public Encoding Encoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        bool _showHeaders = false;
        public bool ShowHeaders
        {
            get { return _showHeaders; }
            set { _showHeaders = value; }
        }


        public BaseTextFileGenerator()
        {
        }

        public BaseTextFileGenerator(bool showHeaders)
        {
            _showHeaders = showHeaders;
        }

        /// <summary>
        /// Returns the encoded rows as a readable stream; a null encoder leaves the choice of
        /// encoding to the subclass.
        /// </summary>
        public abstract Stream Generate(List<T> data, Encoding encoder = null);

        public string GenerateAsText(List<T> data)
        {
            string result = string.Empty;

            // Generate returns the stream at its start; it is rewound again in case another
            // generator leaves it at its end.
            Stream generated = this.Generate(data);
            if (generated.CanSeek)
                generated.Position = 0;

            // Disposing the reader also closes the generated stream, which is not used after this.
            using (StreamReader reader = new StreamReader( generated) )
            {
                result = reader.ReadToEnd();
            }
            return result;
        }


        internal IOrderedEnumerable<PropertyData> GetProperties(System.Type attributeType)
        {
            Type reportModelType = typeof(T);

            // A property counts only if it is public, non-static, declared on T itself, and
            // carries exactly one attribute of exactly attributeType; an attribute of a derived
            // type doesn't match. The query is lazy, so it runs again on each enumeration.
            var properties = reportModelType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetCustomAttributes(false).Count(a => (a.GetType() == attributeType)) == 1)
                .Select(p => new PropertyData()
                {
                    Property = p,
                    AttributeData = (TextFileColumnAttribute)p.GetCustomAttributes(false).SingleOrDefault(a => (a.GetType() == attributeType))
                })
                .OrderBy(tp => tp.AttributeData.Index);


            return properties;
        }
    }

    /// <summary>
    /// Pairs a column property with its attribute.
    /// </summary>
    internal class PropertyData
    {
        public PropertyInfo Property { get; set; }
        public TextFileColumnAttribute AttributeData { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class TextFileColumnAttribute : Attribute
    {
        public int Index { get; set; }
        public string HeaderText { get; set; }
        public string DateTimeFormat { get; set; }

        public TextFileColumnAttribute(int index)
        {
            this.Index = index;
        }
    }



}
