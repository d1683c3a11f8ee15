// Stand-in for the maker's JaldaLin library (not available here): small extension helpers.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace JaldaLin.Extensions
{
    public static class SecureStringExtensions
    {
        public static string ToUnsecuredString(this SecureString value)
        {
            if (value == null)
                return null;

            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        public static SecureString ToSecuredString(this string value)
        {
            var securedString = new SecureString();
            foreach (var character in value ?? string.Empty)
                securedString.AppendChar(character);

            return securedString;
        }
    }

    public static class AssemblyExtensions
    {
        public static string GetDirectory(this Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }

    public static class CancellationTokenExtensions
    {
        /// <summary>
        /// A task that ends cancelled when the token fires; it never ends for a token that can't fire.
        /// </summary>
        public static Task ToTask(this CancellationToken cancellationToken)
        {
            var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            cancellationToken.Register(() => completionSource.TrySetCanceled(cancellationToken));
            return completionSource.Task;
        }
    }
}
