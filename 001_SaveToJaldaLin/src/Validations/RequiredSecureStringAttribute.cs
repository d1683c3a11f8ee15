/*
 * Required-field check for SecureString values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security;

namespace SaveToJaldaLin.Validations
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class RequiredSecureStringAttribute : ValidationAttribute
    {
        public RequiredSecureStringAttribute() : base("Field is required") { }

        public override bool IsValid(object value)
        {
            // A null value, a non-SecureString value or a zero-length string yields null or false,
            // so the field fails.
            return (value as SecureString)?.Length > 0;
        }
    }
}
