// Stand-in for DotNetDBF's DBFWriter: keeps the records in memory and writes them as a dBase III file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DotNetDBF
{
    public class DBFWriter
    {
        private readonly List<object[]> _records = new List<object[]>();

        public Encoding CharEncoding { get; set; } = Encoding.ASCII;

        public DBFField[] Fields { get; set; }

        public void AddRecord(object[] values)
        {
            if (Fields == null || values.Length != Fields.Length)
                throw new ArgumentException("The record does not match the fields");
            // A text field takes a string only.
            for (int i = 0; i < values.Length; i++)
                if (Fields[i].DataType == NativeDbType.Char && values[i] != null && !(values[i] is string))
                    throw new ArgumentException("The value of " + Fields[i].Name + " is not a string");
            _records.Add(values);
        }

        /// <summary>
        /// Writes the header, one descriptor a field, every record and the end-of-file mark. The
        /// stream is left open.
        /// </summary>
        public void Write(Stream stream)
        {
            var recordLength = 1;
            foreach (var field in Fields) recordLength += field.FieldLength;

            var writer = new BinaryWriter(stream);
            var today = DateTime.Today;
            writer.Write((byte)0x03);
            writer.Write((byte)(today.Year - 1900));
            writer.Write((byte)today.Month);
            writer.Write((byte)today.Day);
            writer.Write(_records.Count);
            writer.Write((short)(32 + 32 * Fields.Length + 1));
            writer.Write((short)recordLength);
            writer.Write(new byte[20]);

            foreach (var field in Fields)
            {
                var name = new byte[11];
                Encoding.ASCII.GetBytes(field.Name, 0, field.Name.Length, name, 0);
                writer.Write(name);
                writer.Write((byte)(field.DataType == NativeDbType.Double ? NativeDbType.Numeric : field.DataType));
                writer.Write(new byte[4]);
                writer.Write((byte)field.FieldLength);
                writer.Write((byte)field.DecimalCount);
                writer.Write(new byte[14]);
            }
            writer.Write((byte)0x0D);

            foreach (var record in _records)
            {
                writer.Write((byte)' ');
                for (int i = 0; i < Fields.Length; i++)
                    writer.Write(FieldBytes(Fields[i], record[i]));
            }
            writer.Write((byte)0x1A);
            writer.Flush();
        }

        public void Close()
        {
            _records.Clear();
        }

        /// <summary>
        /// The value as text in the field's width: text cut or padded with blanks, numbers
        /// right-aligned with their decimals, dates yyyyMMdd, logicals T/F and null as blanks.
        /// </summary>
        private byte[] FieldBytes(DBFField field, object value)
        {
            var text = "";
            if (value is DateTime date)
                text = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            else if (value is bool logical)
                text = logical ? "T" : "F";
            else if (value != null && (field.DataType == NativeDbType.Numeric || field.DataType == NativeDbType.Double))
            {
                text = ((IFormattable)value).ToString("F" + field.DecimalCount, CultureInfo.InvariantCulture);
                if (text.Length > field.FieldLength)
                    throw new ArgumentException("The value " + text + " does not fit in " + field.Name);
                text = text.PadLeft(field.FieldLength);
            }
            else if (value != null)
                text = value.ToString();

            var bytes = CharEncoding.GetBytes(text);
            var result = new byte[field.FieldLength];
            for (int i = 0; i < result.Length; i++)
                result[i] = i < bytes.Length ? bytes[i] : (byte)' ';
            return result;
        }
    }
}
