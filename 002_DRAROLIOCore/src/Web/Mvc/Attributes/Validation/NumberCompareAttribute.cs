/*
 * Validates a numeric property against another property of the same object, converting both to
 * decimal before comparing. A null value or a null compared property passes, and a comparison that
 * does not hold returns the formatted error message. The browser gets a numbercompare rule
 * carrying the compared field's id and the compare type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace DRAROLIO.Core.Web.Mvc.Attributes.Validation
{
    public class NumberCompareAttribute : ValidationAttribute, IClientValidatable
    {
        public NumberCompareAttribute(CompareType compareType, string propertyToCompare = null)
        {
            CompareType = compareType;
            PropertyToCompare = propertyToCompare;
        }

        public CompareType CompareType { get; set; }

        public string PropertyToCompare { get; set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null) return ValidationResult.Success;

            // The compared property has no fallback value; a name that matches no property of the
            // validated type returns an error result.
            var prop = validationContext.ObjectType.GetProperty(PropertyToCompare);
            if (prop == null)
            {
                return new ValidationResult("unknown property " + PropertyToCompare);
            }

            var propValue = prop.GetValue(validationContext.ObjectInstance, null);
            if (propValue == null) return ValidationResult.Success;

            // Convert.ToDecimal lets mixed numeric types compare by value, so an int 5 equals a
            // double 5.0; a value that cannot convert throws instead of failing validation.
            switch (CompareType)
            {
                case CompareType.Equals:
                    if (System.Convert.ToDecimal(value) == System.Convert.ToDecimal(propValue)) return ValidationResult.Success;
                    break;
                case CompareType.GreaterThan:
                    if (System.Convert.ToDecimal(value) > System.Convert.ToDecimal(propValue)) return ValidationResult.Success;
                    break;
                case CompareType.LessThan:
                    if (System.Convert.ToDecimal(value) < System.Convert.ToDecimal(propValue)) return ValidationResult.Success;
                    break;
                case CompareType.LessOrEqualsThan:
                    if (System.Convert.ToDecimal(value) <= System.Convert.ToDecimal(propValue)) return ValidationResult.Success;
                    break;
                case CompareType.GreaterOrEqualsThan:
                    if (System.Convert.ToDecimal(value) >= System.Convert.ToDecimal(propValue)) return ValidationResult.Success;
                    break;
                // Relative types such as Past or Future have no meaning for numbers and land here.
                default:
                    return new ValidationResult(string.Format("CompareType not implemented", new object[] { }));
            }

            return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
        }

        #region IClientValidatable Members

        public IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            string fieldPrefix = context.Controller.ViewData.TemplateInfo.HtmlFieldPrefix;
            string fullName = PropertyToCompare;

            // Inside a nested template the id becomes the prefix's first segment plus the
            // property: prefix Line.Amount and property Total give Line_Total.
            if (fieldPrefix.Contains("."))
            {
                fullName = fieldPrefix.Split('.')[0] + "_" + this.PropertyToCompare;
            }

            var rule = new ModelClientValidationRule
            {
                ErrorMessage = ErrorMessageString,
                ValidationType = "numbercompare"
            };

            rule.ValidationParameters["propertytocompare"] = fullName;
            rule.ValidationParameters["comparetype"] = CompareType;

            yield return rule;
        }

        #endregion
    }
}
