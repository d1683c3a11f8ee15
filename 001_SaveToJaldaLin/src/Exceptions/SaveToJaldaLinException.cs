using JaldaLin.Exceptions;

namespace SaveToJaldaLin.Exceptions;

/// <summary>
/// An error whose message is meant for the user.
/// </summary>
[Serializable]
public class SaveToJaldaLinException : JaldaLinBaseException
{
    public SaveToJaldaLinException(string message)
        : base(message)
    {
    }

    public SaveToJaldaLinException(Exception innerException, string message)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// A check of the entered or stored settings failed.
/// </summary>
[Serializable]
public class SaveToJaldaLinGenericValidationException : SaveToJaldaLinException
{
    public SaveToJaldaLinGenericValidationException(string message)
        : base(message)
    {
    }

    public SaveToJaldaLinGenericValidationException(Exception innerException, string message)
        : base(innerException, message)
    {
    }
}

/// <summary>
/// A check of one field failed; MemberName names the field.
/// </summary>
[Serializable]
public class SaveToJaldaLinFieldValidationException : SaveToJaldaLinException
{
    public SaveToJaldaLinFieldValidationException(string message, string memberName)
        : base(message)
    {
        MemberName = memberName;
    }

    public SaveToJaldaLinFieldValidationException(Exception innerException, string message, string memberName)
        : base(innerException, message)
    {
        MemberName = memberName;
    }

    public string MemberName { get; }
}
