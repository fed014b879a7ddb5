/*
 * Takes the maximum decimal places from another property of the model instead of a constant. On
 * the server it copies that property's value into MaxDecimalPlaces before deferring to the base
 * check; on the client it adds the property's field id so the browser can read the limit.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;

namespace DRAROLIO.Core.Web.Mvc.Attributes.Validation
{
    public class DecimalesNotaAttribute : DecimalPlacesAttribute
    {
        private readonly string propiedadDecimales;

        public string GetPropiedadDecimales => propiedadDecimales;

        public DecimalesNotaAttribute(string propiedadDecimales) : base(0)
        {
            this.propiedadDecimales = propiedadDecimales;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            PropertyInfo propDecimales = validationContext.ObjectType.GetProperty(this.propiedadDecimales);
            if (propDecimales == null)
            {
                return new ValidationResult("Propiedad no encontrada " + this.propiedadDecimales);
            }

            // The named property must hold an int; the value is cast directly, so any other type
            // throws.
            this.MaxDecimalPlaces = (int)propDecimales.GetValue(validationContext.ObjectInstance, null);

            return base.IsValid(value, validationContext);
        }

        public override IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            var rrr = base.GetClientValidationRules(metadata, context).ToList();

            string prefix = context.Controller.ViewData.TemplateInfo.HtmlFieldPrefix;
            string propertyFullName = this.propiedadDecimales;

            if (prefix.Contains("."))
            {
                propertyFullName = prefix.Split('.')[0] + "_" + this.propiedadDecimales;
            }

            foreach (ModelClientValidationRule rule in rrr)
            {
                // The base rule's message was formatted with the constructor limit of 0, so it is
                // replaced by the raw ErrorMessageString.
                rule.ErrorMessage = ErrorMessageString;
                rule.ValidationParameters["decimalsproperty"] = propertyFullName;
            }

            return rrr;
        }
    }
}
