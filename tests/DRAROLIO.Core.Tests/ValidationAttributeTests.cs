/*
 * Tests the custom comparison and decimal-place validation attributes in two ways. On the server,
 * DataAnnotations' Validator runs them against a Booking. On the client, the MVC rules built
 * through IClientValidatable are checked, in particular how they name the other field under an
 * HTML field prefix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using DRAROLIO.Core.Web.Mvc.Attributes.Validation;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class ValidationAttributeTests
    {
        public class Booking
        {
            public decimal Min { get; set; }

            [NumberCompare(CompareType.GreaterThan, "Min", ErrorMessage = "Max debe superar Min")]
            public decimal Max { get; set; }

            [DateCompare(CompareType.Past, ErrorMessage = "Debe ser pasada")]
            [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:dd/MM/yyyy}")]
            public DateTime? Birth { get; set; }

            public DateTime Start { get; set; }

            [DateCompare(CompareType.GreaterOrEqualsThan, "Start", ErrorMessage = "Fin antes de inicio")]
            public DateTime End { get; set; }

            [DateCompare(CompareType.Future, "Start", ErrorMessage = "Vence antes de inicio")]
            public DateTime? Due { get; set; }

            [TimeCompare(CompareType.Future, ErrorMessage = "Hora pasada")]
            public DateTime? Alarm { get; set; }

            public DateTime? Day { get; set; }

            [TimeCompare(CompareType.GreaterThan, currentDate: "Day", ErrorMessage = "Turno antes de hoy")]
            public DateTime? Slot { get; set; }

            public int Decimales { get; set; }

            [DecimalesNota("Decimales", ErrorMessage = "Máximo {1} decimales")]
            public decimal Nota { get; set; }
        }

        /// <summary>
        /// Passing true makes the validator run every property attribute, not only Required.
        /// Sorting the messages lets the test compare them whatever order the attributes ran in.
        /// </summary>
        private static List<string> Validate(Booking booking)
        {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(booking, new ValidationContext(booking, null, null), results, true);
            return results.Select(r => r.ErrorMessage).OrderBy(m => m).ToList();
        }

        [Fact]
        public void ServerRules_CompareWithOtherPropertiesAndToday()
        {
            var start = new DateTime(2024, 3, 1, 8, 0, 0);
            var valid = new Booking { Min = 1, Max = 2, Birth = DateTime.Today.AddDays(-1), Start = start, End = start, Decimales = 1, Nota = 4.25m,
                Due = start.AddDays(1), Alarm = DateTime.Now.AddHours(1), Day = DateTime.Today.AddDays(1), Slot = start };
            Assert.Empty(Validate(valid));

            // Each compared field is moved just past its bound: Max equals Min, Birth is today,
            // End is a minute before Start, Due is a day before Start, Alarm is an hour ago, and
            // Day is yesterday.
            var invalid = new Booking { Min = 2, Max = 2, Birth = DateTime.Today, Start = start, End = start.AddMinutes(-1),
                Due = start.AddDays(-1), Alarm = DateTime.Now.AddHours(-1), Day = DateTime.Today.AddDays(-1), Slot = start };
            // Six messages, one for each broken rule. Nota stays at 0, which has no decimals, so
            // it adds none.
            Assert.Equal(new[] { "Debe ser pasada", "Fin antes de inicio", "Hora pasada", "Max debe superar Min", "Turno antes de hoy", "Vence antes de inicio" }, Validate(invalid));
        }

        private class BookingController : Controller
        {
        }

        /// <summary>
        /// Sets the prefix on the controller's ViewData, because the rule takes the field prefix
        /// from there. Single also checks that each attribute yields exactly one rule.
        /// </summary>
        private static ModelClientValidationRule Rule<T>(string property, string prefix) where T : Attribute, IClientValidatable
        {
            var controller = new BookingController();
            controller.ViewData.TemplateInfo.HtmlFieldPrefix = prefix;
            var context = new ControllerContext { Controller = controller };
            var metadata = ModelMetadataProviders.Current.GetMetadataForProperty(null, typeof(Booking), property);

            return typeof(Booking).GetProperty(property).GetCustomAttribute<T>().GetClientValidationRules(metadata, context).Single();
        }

        [Fact]
        public void ClientRules_NameTheOtherFieldByTheFirstPrefixSegment()
        {
            var number = Rule<NumberCompareAttribute>("Max", "Reserva.Detalle");
            Assert.Equal("numbercompare", number.ValidationType);
            // Under the prefix "Reserva.Detalle", only the first segment is kept: "Reserva" plus
            // "_Min".
            Assert.Equal("Reserva_Min", number.ValidationParameters["propertytocompare"]);
            Assert.Equal(CompareType.GreaterThan, number.ValidationParameters["comparetype"]);

            var date = Rule<DateCompareAttribute>("Birth", "Reserva");
            Assert.Equal("datecompare", date.ValidationType);
            // Birth is compared with today, so no other property is named.
            Assert.Null(date.ValidationParameters["propertytocompare"]);
            // The dd/MM/yyyy from DisplayFormat is passed to the client in upper case.
            Assert.Equal("DD/MM/YYYY", date.ValidationParameters["format"]);

            var decimals = Rule<DecimalesNotaAttribute>("Nota", "Reserva.Detalle");
            Assert.Equal("decimalplaces", decimals.ValidationType);
            // The {1} placeholder is sent to the client as written, not filled in.
            Assert.Equal("Máximo {1} decimales", decimals.ErrorMessage);
            Assert.Equal("Reserva_Decimales", decimals.ValidationParameters["decimalsproperty"]);
        }
    }
}
