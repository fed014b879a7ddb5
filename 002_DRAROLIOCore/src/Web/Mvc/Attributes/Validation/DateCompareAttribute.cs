/*
 * Validates a DateTime property either against today's date or against another DateTime property
 * of the same object, chosen by CompareType. A null value, or a null compared property, passes.
 * The same settings go to the browser as a client rule named datecompare, with the compared
 * field's id and a date format converted from the property's edit format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace DRAROLIO.Core.Web.Mvc.Attributes.Validation
{
    /// <summary>
    /// Este atributo permite verificar que la propiedad marcada comparada con la fecha indicida sea en tipo pasado,
    /// presente, futuro o comparado contra una fecha indicada
    /// </summary>
    public class DateCompareAttribute : ValidationAttribute, IClientValidatable
    {
        /// <summary>
        /// Este atributo permite verificar que la propiedad marcada comparada con la fecha indicida sea en tipo pasado, presente, futuro o comparado contra una fecha indicada
        /// </summary>
        /// <param name="compareType">Tipo de comparación: Past (pasado), Future (futuro), Present (presente), Exact (igual a la fecha pasada)</param>
        /// <param name="propertyToCompare">Propiedad a comparar. Si es nula se asume la fecha actual</param>
        public DateCompareAttribute(CompareType compareType, string propertyToCompare = null)
        {
            CompareType = compareType;
            PropertyToCompare = propertyToCompare;
        }

        public CompareType CompareType { get; set; }

        public string PropertyToCompare { get; set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null) return ValidationResult.Success;

            var theTime = (DateTime)value;

            // Without a compared property only the four relative types apply and only dates count,
            // so a value at 23:59 today is Future but not Past; any other CompareType falls
            // through to the error message.
            if (StringHelpers.IsNullOrEmpty(PropertyToCompare))
            {
                if (CompareType == CompareType.Past)
                {
                    if (theTime.Date < DateTime.Today) return ValidationResult.Success;
                }
                else if (CompareType == CompareType.Future)
                {
                    if (theTime.Date >= DateTime.Today) return ValidationResult.Success;
                }
                else if (CompareType == CompareType.FutureExclusive)
                {
                    if (theTime.Date > DateTime.Today) return ValidationResult.Success;
                }
                else if (CompareType == CompareType.PastOrEquals)
                {
                    if (theTime.Date <= DateTime.Today) return ValidationResult.Success;
                }
            }
            else
            {
                // A name that matches no property of the validated type returns a validation error
                // instead of throwing.
                var prop = validationContext.ObjectType.GetProperty(PropertyToCompare);
                if (prop == null)
                {
                    return new ValidationResult("unknown property " + PropertyToCompare);
                }

                var propValue = prop.GetValue(validationContext.ObjectInstance, null);
                if (propValue == null) return ValidationResult.Success;

                // The compared property must be declared DateTime or DateTime?; a boxed value
                // reports DateTime even when the property is nullable.
                if ((prop.PropertyType != typeof(DateTime) && Nullable.GetUnderlyingType(prop.PropertyType) != typeof(DateTime))
                    || (value.GetType() != typeof(DateTime) && Nullable.GetUnderlyingType(value.GetType()) != typeof(DateTime)))
                {
                    return new ValidationResult(string.Format("Both properties must be DateTime", new object[] { }));
                }

                DateTime propTime = (DateTime)propValue;

                // Here full timestamps are compared, time of day included; Past, FutureExclusive
                // and PastOrEquals have no case here and return the not-implemented error.
                switch (CompareType)
                {
                    case CompareType.Equals:
                        if (theTime == propTime) return ValidationResult.Success;
                        break;
                    case CompareType.GreaterThan:
                        if (theTime > propTime) return ValidationResult.Success;
                        break;
                    case CompareType.LessThan:
                        if (theTime < propTime) return ValidationResult.Success;
                        break;
                    case CompareType.LessOrEqualsThan:
                        if (theTime <= propTime) return ValidationResult.Success;
                        break;
                    case CompareType.GreaterOrEqualsThan:
                        if (theTime >= propTime) return ValidationResult.Success;
                        break;
                    case CompareType.Future:
                        // With a property, Future passes when the value is on or after it, as
                        // against today.
                        if (theTime >= propTime) return ValidationResult.Success;
                        break;
                    default:
                        return new ValidationResult(string.Format("CompareType not implemented", new object[] { }));
                }
            }

            // Reached when a supported comparison does not hold, or when a non-relative type is
            // used without a compared property.
            return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
        }

        #region IClientValidatable Members

        public IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            string format = metadata.EditFormatString;
            // Strips a composite wrapper from the edit format: "{0:dd/MM/yyyy}" has length 14, so
            // Substring(3, 10) leaves dd/MM/yyyy; the format must have that shape.
            if (!string.IsNullOrEmpty(format)) format = format.Substring(3, format.Length - 4);

            string fieldPrefix = context.Controller.ViewData.TemplateInfo.HtmlFieldPrefix;
            string fullName = PropertyToCompare;

            // Inside a nested template the compared field's id takes the prefix's first segment:
            // prefix Order.Detail and property End give Order_End.
            if (fieldPrefix.Contains("."))
            {
                fullName = fieldPrefix.Split('.')[0] + "_" + this.PropertyToCompare;
            }

            var rule = new ModelClientValidationRule
            {
                ErrorMessage = ErrorMessageString,
                ValidationType = "datecompare"
            };

            rule.ValidationParameters["propertytocompare"] = fullName;
            rule.ValidationParameters["comparetype"] = CompareType;
            rule.ValidationParameters["format"] = LocalizationUtils.ConvertToMomentJSDateTimeFormat(format);

            yield return rule;
        }

        #endregion
    }
}
