/*
 * Uploader exception for web service failures. It can carry the failing operation result and
 * appends that result's log text to the message.
 */
using System;
using JaldaLin.Validations.Metadata;
using SaveToJaldaLin.Uploader.Extensions;

namespace SaveToJaldaLin.Uploader.Exceptions;

[Serializable]
public class WebServicesSaveToJaldaLinUploaderException : SaveToJaldaLinUploaderException
{
    public WebServicesSaveToJaldaLinUploaderException()
    {
    }

    public WebServicesSaveToJaldaLinUploaderException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// The message becomes "message (log text)", for example "Upload failed (successful operation
    /// result)". A null webResponse still yields "invalid operation result", because ToLogMessage
    /// checks for null, and WebResponse then stays null.
    /// </summary>
    public WebServicesSaveToJaldaLinUploaderException(string message, OperationResult webResponse)
        : base(message + " (" + webResponse.ToLogMessage() + ")")
    {
        WebResponse = webResponse;
    }

    public WebServicesSaveToJaldaLinUploaderException(Exception innerException, string message)
        : base(innerException, message)
    {
    }

    public WebServicesSaveToJaldaLinUploaderException(Exception innerException, string message, OperationResult webResponse)
        : base(innerException, message + " (" + webResponse.ToLogMessage() + ")")
    {
        WebResponse = webResponse;
    }

    public OperationResult WebResponse { get; }
}
