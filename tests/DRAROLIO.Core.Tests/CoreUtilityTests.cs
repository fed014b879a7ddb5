/*
 * Exercises the library's static helpers one test each: colour shading, reflection over display
 * attributes, cloning and DataSet conversion, week and time zone arithmetic, number and currency
 * wording, GS1 payment strings and the shared cache. Person and Student give ObjectUtils
 * properties with DisplayName, with Display and with no attribute. Tests that depend on culture
 * set it on the current thread and put it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using DRAROLIO.Core.Barcode;
using DRAROLIO.Core.Cache;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class CoreUtilityTests
    {
        [Serializable]
        public class Person
        {
            [DisplayName("Nombre")]
            public string Name { get; set; }

            [Display(Name = "Edad")]
            public int Age { get; set; }

            public string Code { get; set; }
        }

        [Serializable]
        public class Student : Person
        {
            [Display(Order = 1)]
            public string Grade { get; set; }
        }

        [Fact]
        public void ColorUtils_DarkerScalesAndLighterMovesTowardWhite()
        {
            // Darker scales each channel: C8 (200) times 0.8 is 160 (A0), 64 (100) gives 80 (50),
            // 32 (50) gives 40 (28); Lighter moves 64 (100) halfway to 255, 177.5, which comes out
            // as B1 (177).
            Assert.Equal("#A05028", ColorUtils.Darker("#C86432", 0.2m));
            Assert.Equal("#B1B1B1", ColorUtils.Lighter("#646464", 0.5m));
            Assert.Throws<ArgumentException>(() => ColorUtils.Darker("", 0.2m));
        }

        [Fact]
        public void ObjectUtils_DisplayNamesCloneAndDataSet()
        {
            // Keys are property names and values their display names; Code, the property with no
            // attribute, is excluded here.
            var excluded = typeof(Person).ToDictionary(excludedColumns: "Code");
            Assert.Equal(new Dictionary<string, string> { ["Name"] = "Nombre", ["Age"] = "Edad" }, excluded);
            Assert.Equal(new[] { "Code" }, typeof(Person).ToDictionary(includedColumns: "Code").Keys);

            var ana = new Person { Name = "Ana", Age = 30, Code = "A1" };
            var clone = ana.DeepClone();
            Assert.NotSame(ana, clone);
            Assert.Equal("Ana", clone.Name);

            var table = new List<Person> { ana, new Person { Name = "Luis", Age = 41, Code = "L2" } }.ConvertToDataSet().Tables[0];
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("41", table.Rows[1]["Age"].ToString());

            // A subclass's extra properties have no column and are left out.
            var mixed = new List<Person> { new Student { Name = "Eva", Grade = "5A" } }.ConvertToDataSet().Tables[0];
            // Columns come from the list's element type Person, so Student's Grade is absent.
            Assert.Equal(new[] { "Name", "Age", "Code" }, mixed.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("Eva", mixed.Rows[0]["Name"]);

            // Display with only an order keeps the property name.
            Assert.Equal("Grade", ObjectUtils.GetFieldDisplay(typeof(Student).GetProperty("Grade")));
        }

        [Fact]
        public void DateTimeHelpers_WeeksTimestampsZonesAndTimeSpans()
        {
            var wednesday = new DateTime(2024, 3, 6);
            // The week runs Monday to Sunday: a Wednesday's week starts two days before and ends
            // four days after.
            Assert.Equal(new DateTime(2024, 3, 4), DateTimeHelpers.GetFirstDayOfWeek(wednesday));
            Assert.Equal(new DateTime(2024, 3, 10), DateTimeHelpers.GetLastDayOfWeek(wednesday));
            // Sunday closes the week that began on Monday.
            Assert.Equal(new DateTime(2024, 3, 4), DateTimeHelpers.GetFirstDayOfWeek(new DateTime(2024, 3, 10)));
            Assert.Equal(new DateTime(2024, 3, 11), new DateTime(2024, 3, 8).GetFirstDayOfNextWeek(DayOfWeek.Monday));

            // The expected seconds are those of midnight UTC, so a value of unspecified kind is
            // read as UTC.
            Assert.Equal(1704067200, new DateTime(2024, 1, 1).ToUnixTimestamp());
            Assert.Equal(new DateTime(2024, 1, 1, 7, 0, 0), new DateTime(2024, 1, 1, 12, 0, 0).ToTimeZoneFromUTC("America/Bogota"));
            // An unknown zone id returns the time unchanged instead of throwing; below, a
            // Local-kind value is still shifted as if it were UTC, five hours back.
            Assert.Equal(new DateTime(2024, 1, 1, 12, 0, 0), new DateTime(2024, 1, 1, 12, 0, 0).ToTimeZoneFromUTC("No/Such_Zone"));
            Assert.Equal(new DateTime(2024, 1, 1, 7, 0, 0), new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Local).ToTimeZoneFromUTC("America/Bogota"));

            // Days are folded into hours (1 day 2 hours gives 26h), and zero parts are left out.
            Assert.Equal("26h", new TimeSpan(1, 2, 0, 0).ConverToTimeSpan());
            Assert.Equal("2h 5m", new TimeSpan(2, 5, 0).ConverToTimeSpan());
            Assert.Equal("1d 2h 5m 3s", new TimeSpan(1, 2, 5, 3).ConverToTextDetail());
            Assert.Equal("0m", TimeSpan.Zero.ConverToTextDetail(true));
        }

        [Fact]
        public void LocalizationUtils_FormatsRoundsAndWritesAmountsInWords()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Both cultures are set because formatting follows CurrentCulture while the
                // language of the words follows the UI culture, as the es-CO switch below shows.
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("$1,234.50", LocalizationUtils.FormatAsCurrency(1234.5m));
                Assert.Equal("", LocalizationUtils.FormatAsCurrency(null));
                Assert.Equal("3.5", 3.50m.FormatDecimals());
                // 2.345 gives 2.35, so the midpoint rounds away from zero and not to the even
                // 2.34.
                Assert.Equal(2.35m, LocalizationUtils.Round(2.345m, 2));
                Assert.Equal(0m, LocalizationUtils.RoundNumber(null));
                Assert.Equal("Three hundred forty two dollars and five cents", LocalizationUtils.CurrencyToWords(342.05m));

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-CO");
                Assert.Equal("Mil doscientos veintiocho con cincuenta y seis", LocalizationUtils.NumberToWords(1228.56m));
                Assert.Equal("Cero", LocalizationUtils.NumberToWords(0m));
                Assert.Equal("Doscientos cuarenta y ocho mil veintiocho pesos con cincuenta centavos", LocalizationUtils.CurrencyToWords(248028.5m));
                // Explicit language and culture override the UI culture; es-PE writes the cents as
                // 05/100 before the currency name.
                Assert.Equal("Quince con 05/100 soles", LocalizationUtils.CurrencyToWords(15.05m, "es", "es-PE"));
                // 40000000123 is forty thousand millions on the long scale, and its zero thousands
                // group adds no words.
                Assert.Equal("Cuarenta mil millones ciento veintitrés pesos", LocalizationUtils.CurrencyToWords(40000000123m));
                Assert.Equal("DD/MM/YYYY", LocalizationUtils.ConvertToMomentJSDateTimeFormat("dd/MM/yyyy"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void GS1Generator_BuildsSectionsAndRejectsOddLengths()
        {
            var date = new DateTime(2024, 3, 1);
            // 415 and the 13-digit location number come first. Then comes 8020 and the references
            // with non-digits dropped and left-padded to their lengths (12-345 to 012345, 678 to
            // 0678). Next are a # separator, 3900 and the amount in 6 digits (000045), and last #,
            // 96 and the date as yyyyMMdd.
            Assert.Equal("415770999800001180200123450678#3900000045#9620240301",
                GS1Generator.Generar("7709998000011", new[] { "12-345", "678" }, new[] { 6, 4 }, 45m, 6, date));
            Assert.Equal("(415)7709998000011(8020)1234(3900)000045",
                GS1Generator.Generar("7709998000011", new[] { "1234567" }, new[] { 4 }, 45m, 6, includeParenthesis: true));
            // A reference length of 3 throws, and so does an amount of 1234567 that does not fit
            // in 6 digits.
            Assert.Throws<Exception>(() => GS1Generator.Generar("7709998000011", new[] { "1" }, new[] { 3 }));
            Assert.Throws<Exception>(() => GS1Generator.Generar("7709998000011", new string[0], new int[0], 1234567m, 6));
        }

        [Fact]
        public void CacheManager_StoresReadsAndClearsByPrefix()
        {
            CacheManager.Set("tests_a", 1, TimeSpan.FromMinutes(1));
            CacheManager.Set("tests_b", "two", TimeSpan.FromMinutes(1));
            CacheManager.Set("other", 3, TimeSpan.FromMinutes(1));
            Assert.Equal("two", CacheManager.Get<string>("tests_b"));

            // Only keys starting with tests are removed, so other survives.
            CacheManager.ClearWithPrefix("tests");
            Assert.False(CacheManager.IsSet("tests_a"));
            Assert.Equal(0, CacheManager.Get<int>("tests_a"));
            Assert.True(CacheManager.IsSet("other"));

            // Setting null leaves the key unset, whatever it held before.
            CacheManager.Set<string>("other", null, TimeSpan.FromMinutes(1));
            Assert.False(CacheManager.IsSet("other"));
        }
    }
}
