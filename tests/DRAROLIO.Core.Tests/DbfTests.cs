/*
 * Writes objects to dBase III files with DBFGenerator and parses the bytes back with Read to check
 * field descriptors, stored values and the closing 0x1A byte. Read takes the record count from
 * offset 4 and the header and record lengths from offsets 8 and 10. It then walks the 32-byte
 * descriptors and the fixed-width records, each led by one flag byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DRAROLIO.Core.IO.DBF;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class DbfTests
    {
        public class Deudor
        {
            public string Nombre { get; set; }
            public int Cuotas { get; set; }
            public decimal Saldo { get; set; }
            public DateTime Vence { get; set; }
            public DateTime? Pagado { get; set; }
            public bool Activo { get; set; }
        }

        public class Cargo
        {
            public char Tipo { get; set; }
            public string Descripcion { get; set; }
        }

        public class Movimiento
        {
            public string Codigo { get; set; }
            public long Consecutivo { get; set; }
        }

        [Fact]
        public void CreateTable_WritesADbfThatReadsBack()
        {
            var rows = new[]
            {
                new Deudor { Nombre = "Peña Núñez", Cuotas = 3, Saldo = 1234.567m, Vence = new DateTime(2024, 2, 29), Activo = true },
                new Deudor { Nombre = null, Cuotas = -12, Saldo = 0.5m, Vence = new DateTime(2023, 12, 1), Pagado = new DateTime(2024, 1, 15) },
            };
            byte[] file;
            using (var dbf = new DBFGenerator())
            {
                dbf.CreateTable(rows, excludeColumns: "Cuotas");
                file = ((MemoryStream)dbf.Save()).ToArray();
            }

            var table = Read(file, out var fields);
            // Strings take 200 characters, decimals 12 with 2 decimals, dates 8 and booleans 1, so
            // with Cuotas excluded each record is 1 + 200 + 12 + 8 + 8 + 1 = 230 bytes.
            Assert.Equal(new[] { "Nombre C 200 0", "Saldo N 12 2", "Vence D 8 0", "Pagado D 8 0", "Activo L 1 0" }, fields);
            Assert.Equal(2, table.Count);
            // 1234.567 is rounded to 1234.57 and dates are written as yyyyMMdd; a null date and a
            // null string become blanks, and booleans become T or F.
            Assert.Equal(new[] { "Peña Núñez", "1234.57", "20240229", "", "T" }, table[0]);
            Assert.Equal(new[] { "", "0.50", "20231201", "20240115", "F" }, table[1]);
            Assert.Equal(0x1A, file[file.Length - 1]);

            // A char is a one-letter text, and a long property name is cut to ten characters.
            using (var dbf = new DBFGenerator())
            {
                dbf.CreateTable(new[] { new Cargo { Tipo = 'M', Descripcion = "Matrícula" } });
                // The accented text comes back intact when decoded with code page 858.
                Assert.Equal(new[] { "M", "Matrícula" }, Read(((MemoryStream)dbf.Save()).ToArray(), out fields).Single());
            }
            Assert.Equal(new[] { "Tipo C 1 0", "Descripcio C 200 0" }, fields);
        }

        [Fact]
        public void CreateTable_RejectsAnUnsupportedType()
        {
            using (var dbf = new DBFGenerator())
            {
                // A long property has no dBase type here, so the call throws with Int64 in its
                // message.
                var error = Assert.Throws<Exception>(() => dbf.CreateTable(new[] { new Movimiento() }));
                Assert.Contains("Int64", error.Message);
                // Only the listed columns are checked.
                dbf.CreateTable(new[] { new Movimiento { Codigo = "A1" } }, includeColumns: "Codigo");
                Assert.Single(Read(((MemoryStream)dbf.Save()).ToArray(), out _));
            }
        }

        /// <summary>
        /// Reads a dBase III file: the descriptors as "name type length decimals" and each record's
        /// values in code page 858, trimmed.
        /// </summary>
        private static List<string[]> Read(byte[] file, out string[] fields)
        {
            var encoding = Encoding.GetEncoding(858);
            var count = BitConverter.ToInt32(file, 4);
            int headerLength = BitConverter.ToInt16(file, 8), recordLength = BitConverter.ToInt16(file, 10);
            Assert.Equal(3, file[0]);
            Assert.Equal(0x0D, file[headerLength - 1]);
            var lengths = new List<int>();
            var names = new List<string>();
            // Descriptors end at a 0x0D byte; each holds an 11-byte null-padded name, the type
            // letter at 11, the length at 16 and the decimal count at 17.
            for (int at = 32; file[at] != 0x0D; at += 32)
            {
                lengths.Add(file[at + 16]);
                names.Add(Encoding.ASCII.GetString(file, at, 11).TrimEnd('\0') + " " + (char)file[at + 11] + " " + file[at + 16] + " " + file[at + 17]);
            }
            fields = names.ToArray();
            // Each record is one flag byte plus the field widths.
            Assert.Equal(recordLength, 1 + lengths.Sum());

            var records = new List<string[]>();
            for (int r = 0; r < count; r++)
            {
                var at = headerLength + r * recordLength;
                // A space flag marks a record that is not deleted.
                Assert.Equal((byte)' ', file[at++]);
                // at moves forward inside the lambda, which ToArray runs in field order.
                records.Add(lengths.Select(length => { var value = encoding.GetString(file, at, length).Trim(); at += length; return value; }).ToArray());
            }
            return records;
        }
    }
}
