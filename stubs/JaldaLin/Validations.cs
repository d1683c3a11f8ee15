// Stand-in for the maker's JaldaLin library (not available here): argument checks and operation results.
namespace JaldaLin.Validations
{
    public static class Requires
    {
        public static void NotNull(object value, string parameterName)
        {
            if (value == null)
                throw new ArgumentNullException(parameterName);
        }

        public static void NotNullOrEmpty(string value, string parameterName)
        {
            NotNull(value, parameterName);
            if (value.Length == 0)
                throw new ArgumentException("The value can't be empty.", parameterName);
        }

        public static void NotNullOrWhiteSpace(string value, string parameterName)
        {
            NotNull(value, parameterName);
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("The value can't be empty or white space.", parameterName);
        }

        public static void ValidState(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}

namespace JaldaLin.Validations.Errors
{
    public class Error
    {
        public string Message { get; set; }
        public string Details { get; set; }
    }

    public class ValidationRule
    {
        public string Message { get; set; }
    }

    public class ValidationError : Error
    {
        public List<ValidationRule> ValidationRules { get; set; } = new List<ValidationRule>();
    }
}

namespace JaldaLin.Validations.Metadata
{
    using JaldaLin.Validations.Errors;

    public class OperationResult
    {
        public bool Success { get; set; }
        public List<Error> Errors { get; set; } = new List<Error>();
    }

    public class OperationResult<T> : OperationResult
    {
        public T Data { get; set; }
    }
}

namespace JaldaLin.Exceptions
{
    [Serializable]
    public class JaldaLinBaseException : Exception
    {
        public JaldaLinBaseException()
        {
        }

        public JaldaLinBaseException(string message) : base(message)
        {
        }

        public JaldaLinBaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class JaldaLinGenericValidationException : JaldaLinBaseException
    {
        public JaldaLinGenericValidationException(string message) : base(message)
        {
        }
    }
}
