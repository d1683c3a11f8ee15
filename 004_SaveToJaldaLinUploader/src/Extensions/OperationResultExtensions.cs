/*
 * Turns operation results and their errors into text: one-line log messages and multi-line user
 * messages.
 */
using System.Linq;
using JaldaLin.Validations.Errors;
using JaldaLin.Validations.Metadata;

namespace SaveToJaldaLin.Uploader.Extensions;

public static class OperationResultExtensions
{
    public static string ToLogMessage(this OperationResult operationResult)
    {
        if (operationResult == null)
        {
            return "invalid operation result";
        }

        if (operationResult.Success)
        {
            return "successful operation result";
        }

        // Uses the Error overload below for each error and joins the results with semicolons, with
        // no spaces.
        return "errorneous operation result: " + string.Join(";", operationResult.Errors.Select(ToLogMessage));
    }

    /// <summary>
    /// The errors' messages, with the rules a validation error names, one error a line.
    /// </summary>
    public static string ToUserMessage(this OperationResult operationResult)
    {
        if (operationResult == null)
        {
            return "The site gave an invalid answer";
        }

        // A validation error with no rules shows only its message. With rules "A" and "B" it shows
        // "message: A, B".
        return string.Join(Environment.NewLine, operationResult.Errors.Select(error => error is ValidationError validationError && validationError.ValidationRules.Any()
            ? error.Message + ": " + string.Join(", ", validationError.ValidationRules.Select(validationRule => validationRule.Message))
            : error.Message));
    }

    public static string ToLogMessage(this Error error)
    {
        // GetType() prints the full type name, so a log line reads like
        // "Namespace.ValidationError:message - details".
        var logMessage = string.Format("{0}:{1} - {2}", error.GetType(), error.Message, error.Details);
        if (error is ValidationError validationError)
        {
            // With rules "A" and "B" this appends " (A,B)". An empty rule list still appends "
            // ()".
            logMessage += " (" + string.Join(",", validationError.ValidationRules.Select(validationRule => validationRule.Message)) + ")";
        }

        return logMessage;
    }
}
