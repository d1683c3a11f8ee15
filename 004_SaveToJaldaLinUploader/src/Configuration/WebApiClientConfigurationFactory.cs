/*
 * Builds the web API client configuration from a base URL, a token and a secret. The token becomes
 * the password of a network credential. The secret is copied out of its SecureString into a plain
 * string. The application name and version are filled from the product name and from this
 * assembly's version.
 */
using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using JaldaLin.Application.WebApi;
using SaveToJaldaLin.Configuration;

namespace SaveToJaldaLin.Uploader.Configuration;

public static class WebApiClientConfigurationFactory
{
    public static WebApiClientConfiguration Create(string baseApiUrl, string token, SecureString secret)
    {
        // The base URL must be an absolute URI string, or the Uri constructor throws before
        // anything else is built.
        var configuration = new WebApiClientConfiguration(new Uri(baseApiUrl), new Version(4, 0))
        {
            ApplicationName = ConfigurationStore.GetProductName(true),
            ApplicationVersion = typeof(WebApiClientConfigurationFactory).Assembly.GetName().Version,
            Credentials = new NetworkCredential
            {
                Password = token
            },
            AuthenticationSecret = SecureStringToString(secret)
        };
        return configuration;
    }

    // ReSharper disable once SuggestBaseTypeForParameter
    private static string SecureStringToString(SecureString value)
    {
        // Starts at zero so the finally block has a defined pointer even if the allocation throws.
        var valuePtr = IntPtr.Zero;
        try
        {
            valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
            return Marshal.PtrToStringUni(valuePtr);
        }
        finally
        {
            // Zeroes the unmanaged copy before freeing it, so the plain text survives only in the
            // returned managed string.
            Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
        }
    }
}
