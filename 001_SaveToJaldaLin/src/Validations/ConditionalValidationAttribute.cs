/*
 * Turns a property's validation on only while another named property of the same object equals a
 * given value. It does not derive from ValidationAttribute, so ValidationViewModel evaluates it
 * itself.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security;
using JaldaLin.Validations;

namespace SaveToJaldaLin.Validations
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class ConditionalValidationAttribute : Attribute
    {
        private readonly object _propValue;

        public ConditionalValidationAttribute(string propName, object propValue)
        {
            Requires.NotNullOrWhiteSpace(propName, nameof(propName));

            _propValue = propValue;
            ConditionalPropertyName = propName;
        }

        public string ConditionalPropertyName { get; }

        /// <summary>
        /// Returns SupressValidationResult when the values differ and Success when they match, and
        /// the named property must exist exactly once for Single. Example: with propValue 1 as an
        /// int and a long property holding 1, the boxed types differ, so validation is suppressed.
        /// </summary>
        public ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var conditionalPropInfo = TypeDescriptor.GetProperties(validationContext.ObjectType).OfType<PropertyDescriptor>()
                .Single(typePropInfo => typePropInfo.Name == ConditionalPropertyName);

            var conditionalPropValue = conditionalPropInfo.GetValue(validationContext.ObjectInstance);

            // The static Equals also compares a null propValue.
            if (!Equals(_propValue, conditionalPropValue))
            {
                return new SupressValidationResult();
            }

            return ValidationResult.Success;
        }
    }
}
