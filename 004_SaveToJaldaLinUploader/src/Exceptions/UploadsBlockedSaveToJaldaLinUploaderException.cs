/*
 * Uploader exception signalling that uploads are blocked. It carries how long to wait before
 * retrying.
 */
using System;

namespace SaveToJaldaLin.Uploader.Exceptions;

[Serializable]
public class UploadsBlockedSaveToJaldaLinUploaderException : SaveToJaldaLinUploaderException
{
    /// <summary>
    /// Uses the parameterless base constructor, so the exception has only the default message and
    /// just the retry delay is set.
    /// </summary>
    public UploadsBlockedSaveToJaldaLinUploaderException(TimeSpan retryTimeSpan)
    {
        RetryDelay = retryTimeSpan;
    }

    public UploadsBlockedSaveToJaldaLinUploaderException(string message, TimeSpan retryTimeSpan)
        : base(message)
    {
        RetryDelay = retryTimeSpan;
    }

    public UploadsBlockedSaveToJaldaLinUploaderException(Exception innerException, string message, TimeSpan retryTimeSpan)
        : base(innerException, message)
    {
        RetryDelay = retryTimeSpan;
    }

    /// <summary>
    /// Nullable, yet every constructor assigns it, so it is never null.
    /// </summary>
    public TimeSpan? RetryDelay { get; }
}
