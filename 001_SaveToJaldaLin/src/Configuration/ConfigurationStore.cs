using JaldaLin.Extensions;
using JaldaLin.Validations;
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JaldaLin.IO;

namespace SaveToJaldaLin.Configuration
{
    /// <summary>
    /// Provides configuration store location and file names.
    /// </summary>
    public static class ConfigurationStore
    {
        #region Private Fields

        private static readonly string _previousConfigurationExtension = "config";
        private static readonly string _configurationExtension = "json";
        private static readonly Regex _whiteSpaceAttributeValueSanitizer = new Regex(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        #endregion

        #region Static Methods

        /// <summary>
        /// Gets the root path for the entire store as the parent directory of the configuration files.
        /// </summary>
        /// <returns>The root path to the configuration store.</returns>
        public static string GetConfigurationRootPath()
        {
            // Get the path for the ProgramData data folder, but also ensure that this path actually exists.
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // When the ProgramData folder is unavailable, the folder of the entry assembly is used
            // instead.
            var rootPath = !string.IsNullOrEmpty(programDataPath)
                ? Path.Combine(programDataPath, GetCompanyName(), GetProductName(false))
                : Assembly.GetEntryAssembly()?.GetDirectory();

            // Creating the folder every time lets callers write here without checking whether it
            // exists.
            Directory.CreateDirectory(rootPath);

            return rootPath;
        }

        /// <summary>
        /// Gets the path for (potential) previous configuration file. Sometimes this configuration file needs to be converted over.
        /// </summary>
        /// <returns>A path to the previous version of the configuration file for this application.</returns>
        public static string GetPreviousConfigurationFilePath()
        {
            return BuildConfigurationFilePath( _previousConfigurationExtension );
        }

        /// <summary>
        /// Gets the path for the configuration file.
        /// </summary>
        /// <returns>A path to the configuration file for this application.</returns>
        public static string GetConfigurationFilePath()
        {
            return BuildConfigurationFilePath( _configurationExtension );
        }

        /// <summary>
        /// Encrypts a secured string using the Data Protection API.
        /// </summary>
        /// <param name="securedString">The secured string.</param>
        /// <returns>The encrypted string.</returns>
        public static string Encrypt(SecureString securedString)
        {
            Requires.NotNull(securedString, "securedString");

            // The secret becomes a managed string and UTF-16 bytes here, so it sits in unprotected
            // memory for a while.
            var sensitiveBytes = Encoding.Unicode.GetBytes( securedString.ToUnsecuredString() );

            // The company name is the extra entropy, so the same name is needed for decrypting, as
            // is the same machine because of the LocalMachine scope.
            var protectedBytes = ProtectedData.Protect( sensitiveBytes, Encoding.Unicode.GetBytes( GetCompanyName() ), DataProtectionScope.LocalMachine );
            var encryptedString = Convert.ToBase64String( protectedBytes );

            return encryptedString;
        }

        /// <summary>
        /// Decrypts an encypted string using the Data Protection API.
        /// </summary>
        /// <param name="encryptedString">The encrypted string.</param>
        /// <returns>
        /// The decrypted string, or an empty <see cref="SecureString"/> if decryption fails.
        /// </returns>
        public static SecureString Decrypt(string encryptedString)
        {
            // Return an empty secure string if we don't have any encrypted data.
            if ( string.IsNullOrWhiteSpace( encryptedString ) )
                return new SecureString();

            // Bad Base64, a different machine or a different company name all produce an empty
            // secure string instead of an exception.
            try
            {
                var protectedBytes = Convert.FromBase64String( encryptedString );

                var sensitiveBytes = ProtectedData.Unprotect( protectedBytes, Encoding.Unicode.GetBytes( GetCompanyName() ), DataProtectionScope.LocalMachine );

                var securedString = Encoding.Unicode.GetString( sensitiveBytes ).ToSecuredString();

                return securedString;
            }
            catch
            {
                return new SecureString();
            }
        }

        /// <summary>
        /// Gets the product name of the running executable.
        /// </summary>
        /// <returns>The product name of the entry assembly.</returns>
        public static string GetProductName(bool removeWhitespaces = true)
        {
            string productName = Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyProductAttribute>().FirstOrDefault()?.Product;

            // Throws when the entry assembly has no product name; with no entry assembly at all,
            // the name is null and it throws too.
            Requires.NotNullOrWhiteSpace( productName, "productName" );

            if ( removeWhitespaces )
                productName = _whiteSpaceAttributeValueSanitizer.Replace( productName, string.Empty );

            return productName;
        }

        /// <summary>
        /// Gets executable name without extension
        /// </summary>
        /// <returns></returns>
        public static string GetExecutableNameWithoutExtension()
        {
            return Path.GetFileNameWithoutExtension( Assembly.GetEntryAssembly()?.Location );
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Gets the path for the configuration file with the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns>The builds a path to a configuration file with the specified extension.</returns>
        private static string BuildConfigurationFilePath( string extension )
        {
            // File names use the product name without whitespace, while the folder path keeps the
            // whitespace.
            string configurationFileName = $"{GetProductName()}.{extension}";
            string configurationFilePath = Path.Combine( GetConfigurationRootPath(), configurationFileName );

            return configurationFilePath;
        }

        private static string GetCompanyName()
        {
            // Protecting and unprotecting both depend on this value, so changing the company
            // attribute makes existing secrets unreadable.
            string companyName = Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyCompanyAttribute>().FirstOrDefault()?.Company;

            Requires.NotNullOrWhiteSpace( companyName, "companyName" );

            return companyName;
        }

        #endregion
    }
}
