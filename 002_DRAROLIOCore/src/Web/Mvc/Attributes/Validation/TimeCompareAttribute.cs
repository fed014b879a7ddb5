using RestSharp.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;

namespace DRAROLIO.Core.Web.Mvc.Attributes.Validation
{
    /// <summary>
    /// Compares a time-of-day value against now or against other properties, optionally moving the
    /// times onto a date taken from another property before comparing.
    /// </summary>
    public class TimeCompareAttribute : ValidationAttribute, IClientValidatable
    {
        /// <summary>
        /// Este atributo permite verificar que la propiedad marcada comparada con la fecha indicida sea en tipo pasado,
        /// presente, futuro o comparado contra una fecha indicada
        /// </summary>
        /// <param name="compareType">
        /// Tipo de comparación:
        /// Past: pasado
        /// Future: futuro
        /// Exact: igual a la fecha pasada
        /// </param>
        /// <param name="timeToCompare">
        /// Propiedad a comparar, valida con el tipo de comparación.
        /// Si es nula se asume la fecha actual
        /// </param>
        public TimeCompareAttribute(CompareType compareType, string timeToCompare = null, string currentDate = null, string dateToCompare = null)
        {
            CompareType = compareType;
            this.TimeToCompare = timeToCompare;
            this.CurrentDate = currentDate;
            this.DateToCompare = dateToCompare;
        }

        public CompareType CompareType { get; set; }

        public string TimeToCompare { get; set; }

        public string CurrentDate { get; set; }

        public string DateToCompare { get; set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // An empty value passes, so a required check must come from another attribute.
            if (value == null) return ValidationResult.Success;

            //Obtenemos la propiedad a comparar
            var timeToCompare = validationContext.ObjectType.GetProperty(StringHelpers.IsNullOrEmptyThen(TimeToCompare, string.Empty));
            // A null name looks up the empty string and finds no property; only a name that was
            // given but not found is an error.
            if (timeToCompare == null && TimeToCompare.HasValue())
            {
                return new ValidationResult("Propiedad desconocida " + this.TimeToCompare);
            }

            var dateCurrentDate = validationContext.ObjectType.GetProperty(StringHelpers.IsNullOrEmptyThen(CurrentDate, string.Empty));
            if (dateCurrentDate == null && CurrentDate.HasValue())
            {
                return new ValidationResult("Propiedad desconocida " + this.CurrentDate);
            }

            var dateToCompare = validationContext.ObjectType.GetProperty(StringHelpers.IsNullOrEmptyThen(DateToCompare, string.Empty));
            if (dateToCompare == null && DateToCompare.HasValue())
            {
                return new ValidationResult("Propiedad desconocida " + this.DateToCompare);
            }

            //Obtenemos como objeto la propiedad
            var timeToCompareValue = timeToCompare?.GetValue(validationContext.ObjectInstance, null);
            var currentDateValue = dateCurrentDate?.GetValue(validationContext.ObjectInstance, null);
            var dateToCompareValue = dateToCompare?.GetValue(validationContext.ObjectInstance, null);

            //si currentDate!=null y solo es 1 porque solo envian el tiempo, el value se castea y se agrega la fecha para hacer la comparacion
            if (currentDateValue != null && timeToCompareValue == null && dateToCompareValue == null)
            {
                // Only CurrentDate is set: the value keeps its time but takes that property's
                // date, and today's date becomes the reference for the same-day checks below.
                var time = ((DateTime)currentDateValue).Date;
                var current= (DateTime)value;
                // Seconds are kept and milliseconds dropped, e.g. 14:30:15.500 on 2024-03-01
                // becomes 2024-03-01 14:30:15.
                value = new DateTime(time.Year, time.Month, time.Day, current.Hour, current.Minute, current.Second);
                timeToCompareValue=DateTime.Now.Date;
            }
            else if (currentDateValue != null && timeToCompareValue != null && dateToCompareValue != null)
            {
                //en el caso de que alli si se envie el tiempo actual y el tiempo a comparar
                var timecom = ((DateTime)dateToCompareValue).Date;
                // All three are set: TimeToCompare's time moves onto DateToCompare's date, and the
                // value's time moves onto CurrentDate's date.
                var current2 = (DateTime)timeToCompareValue;
                timeToCompareValue = new DateTime(timecom.Year, timecom.Month, timecom.Day, current2.Hour, current2.Minute, current2.Second);
                // se castea maximo la hora para poder hacer la comparacion con timenow
                var time2 = ((DateTime)currentDateValue).Date;
                var tiempofinal = (DateTime)value;
                value = new DateTime(time2.Year, time2.Month, time2.Day, tiempofinal.Hour, tiempofinal.Minute, tiempofinal.Second);
            }

            #region validación de reglas
            // With no reference value, propValue is DateTime.MinValue, which never matches a real
            // date in the same-day checks.
            DateTime theTime = (DateTime)value,
                     propValue = timeToCompareValue != null ? (DateTime)timeToCompareValue : DateTime.MinValue;
            if (CompareType == CompareType.Past)
            {
                if (theTime < DateTime.Now)
                {
                    return ValidationResult.Success;
                }

                return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
            }
            else if (CompareType == CompareType.Future)
            {
                // The now check applies when the value falls on the reference date, or when there is
                // no reference at all; any other date passes, including past ones.
                if ((timeToCompareValue != null && propValue.Date == theTime.Date) || (currentDateValue != null && propValue.Date == theTime.Date) || (timeToCompareValue == null && currentDateValue == null))
                {
                    //fecha futura incluyente hasta al final (cuando es la misma fecha, pero la hora no ha pasado aun)
                    if (theTime >= DateTime.Now)
                    {
                        return ValidationResult.Success;
                    }

                    return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));

                }
                else
                {
                    return ValidationResult.Success;
                }
           

            }
            else if (CompareType == CompareType.FutureExclusive)
            {
                // Same as Future, but a value equal to now fails.
                if ((timeToCompareValue != null && propValue.Date == theTime.Date) || (currentDateValue != null && propValue.Date == theTime.Date) || (timeToCompareValue == null && currentDateValue == null))
                {
                    //fecha futura exclusiva hasta al final (cuando es la misma fecha, pero la hora no ha pasado aun)
                    if (theTime > DateTime.Now)
                    {
                        return ValidationResult.Success;
                    }

                    return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
                }
                else
                {
                    return ValidationResult.Success;
                }


            }
            else if (CompareType == CompareType.PastOrEquals)
            {
                if (theTime <= DateTime.Now)
                {
                    return ValidationResult.Success;
                }

                return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
            }

            // No reference value means nothing to compare, so the relative types pass.
            if (timeToCompareValue == null) return ValidationResult.Success;
            // The type check runs only after the relative branches, so those cast without
            // checking. With only CurrentDate the reference is today, a DateTime with no property.
            if ((timeToCompare != null && timeToCompare.PropertyType != typeof(DateTime) && Nullable.GetUnderlyingType(timeToCompare.PropertyType) != typeof(DateTime)) || (value.GetType() != typeof(DateTime) && Nullable.GetUnderlyingType(value.GetType()) != typeof(DateTime)))
            {
                return new ValidationResult(string.Format("Las propiedades deben ser de tipo DateTime", Array.Empty<object>()));
            }

            switch (CompareType)
            {
                case CompareType.Equals:
                    if (theTime == (DateTime)timeToCompareValue) return ValidationResult.Success;
                    break;
                case CompareType.GreaterThan:
                    if (theTime > (DateTime)timeToCompareValue) return ValidationResult.Success;
                    break;
                case CompareType.LessThan:
                    if (theTime < (DateTime)timeToCompareValue) return ValidationResult.Success;
                    break;
                case CompareType.LessOrEqualsThan:
                    if (theTime <= (DateTime)timeToCompareValue) return ValidationResult.Success;
                    break;
                case CompareType.GreaterOrEqualsThan:
                    if (theTime >= (DateTime)timeToCompareValue) return ValidationResult.Success;
                    break;
                default:
                    return new ValidationResult(string.Format("El CompareType indicado no está implementado"));
            }

            return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
            #endregion
        }
        #region IClientValidatable Members

        public IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            string fieldPrefix = context.Controller.ViewData.TemplateInfo.HtmlFieldPrefix;
            string timeToCompare = TimeToCompare;
            string currentDate = CurrentDate;
            string dateToCompare = DateToCompare;

            // Nested editors render ids like "Prefix_Name"; only the first segment of the prefix
            // is used, so deeper nesting gets a wrong id.
            if (fieldPrefix.Contains("."))
            {
                string prefix = fieldPrefix.Split('.')[0];
                timeToCompare = prefix + "_" + TimeToCompare;
                // Applied even when CurrentDate or DateToCompare is null, giving just "Prefix_".
                currentDate = prefix + "_" + CurrentDate;
                dateToCompare = prefix + "_" + DateToCompare;
            }

            var rule = new ModelClientValidationRule
            {
                ErrorMessage = ErrorMessageString,
                ValidationType = "timecompare"
            };

            rule.ValidationParameters["timetocompare"] = timeToCompare;
            rule.ValidationParameters["currentdate"] = currentDate;
            rule.ValidationParameters["datetocompare"] = dateToCompare;
            // Sent as the enum name, which the browser script must match.
            rule.ValidationParameters["comparetype"] = CompareType;
            rule.ValidationParameters["format"] = LocalizationUtils.GetMomentJSTimeFormat(); ;

            yield return rule;
        }
        #endregion
    }
}
