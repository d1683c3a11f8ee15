/*
 * Base exception for the uploader. It passes the message and inner exception on to
 * JaldaLinBaseException.
 */
using System;
using JaldaLin.Exceptions;

namespace SaveToJaldaLin.Uploader.Exceptions;

[Serializable]
public class SaveToJaldaLinUploaderException : JaldaLinBaseException
{
    public SaveToJaldaLinUploaderException()
    {
    }

    public SaveToJaldaLinUploaderException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Takes the inner exception first, then the message, which is the reverse of the order the
    /// base constructor takes.
    /// </summary>
    public SaveToJaldaLinUploaderException(Exception innerException, string message)
        : base(message, innerException)
    {
    }
}
