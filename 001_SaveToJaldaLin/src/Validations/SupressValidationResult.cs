/*
 * Marker result that tells ValidationViewModel to treat the property as valid.
 */
using System.ComponentModel.DataAnnotations;

namespace SaveToJaldaLin.Validations
{
    public class SupressValidationResult : ValidationResult
    {
        public SupressValidationResult() : base("All validation errors should be ignored") { }
    }
}
