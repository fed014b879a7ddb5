/*
 * Declares a minimum and maximum count of decimal places and sends them to the browser as a
 * decimalplaces rule, together with the current decimal and thousands separators. The server-side
 * check accepts every value, so the limits take effect only through the client rule.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace DRAROLIO.Core.Web.Mvc.Attributes.Validation
{
    /// <summary>
    /// Atributo que compara la cantidad de decimales contra el cantidad maxima indicada
    /// </summary>
    public class DecimalPlacesAttribute : ValidationAttribute, IClientValidatable
    {
        /// <summary>
        /// A single argument sets only the maximum; the minimum is 0.
        /// </summary>
        public DecimalPlacesAttribute(int maxDecimalPlaces) : this(0, maxDecimalPlaces)
        {
        }

        public DecimalPlacesAttribute(int minDecimalPlaces, int maxDecimalPlaces)
        {
            MinDecimalPlaces = minDecimalPlaces;
            MaxDecimalPlaces = maxDecimalPlaces;
        }

        public int MinDecimalPlaces { get; set; }

        public int MaxDecimalPlaces { get; set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            return ValidationResult.Success;
        }

        public override string FormatErrorMessage(string name)
        {
            // The error text is a format string whose {0} and {1} are replaced by the minimum and
            // maximum places.
            return string.Format(ErrorMessageString, MinDecimalPlaces, MaxDecimalPlaces);
        }

        public virtual IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            var rule = new ModelClientValidationRule
            {
                ErrorMessage = FormatErrorMessage(metadata.PropertyName),
                ValidationType = "decimalplaces"
            };

            rule.ValidationParameters["separator"] = LocalizationUtils.GetDecimalSeparator();
            rule.ValidationParameters["thousandsseparator"] = LocalizationUtils.GetThousandsSeparator();
            rule.ValidationParameters["mindecimalplaces"] = MinDecimalPlaces;
            rule.ValidationParameters["maxdecimalplaces"] = MaxDecimalPlaces;

            yield return rule;
        }
    }
}
