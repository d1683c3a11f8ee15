using System.Collections.Generic;
using System.IO;
using JaldaLin.IO;
using System.Linq;

using SaveToJaldaLin.Configuration.PersistenceElements;
using System.Security;

namespace SaveToJaldaLin.Configuration
{
    /// <summary>
    /// Holds one loaded copy of the settings, which is replaced after every save or reset.
    /// </summary>
    public class PersistentConfigurationProvider
    {
        private Settings _currentSettings;

        public PersistentConfigurationProvider()
        {
            ReinitializeConfiguration();
        }

        /// <summary>
        /// Encrypts a secured string using the Data Protection API.
        /// </summary>
        /// <param name="securedString">The secured string.</param>
        /// <returns></returns>
        public string Encrypt(SecureString securedString)
        {
            return ConfigurationStore.Encrypt(securedString);
        }

        /// <summary>
        /// Decrypts an encypted string using the Data Protection API.
        /// </summary>
        /// <param name="encryptedString">The encrypted string.</param>
        /// <returns></returns>
        public SecureString Decrypt(string encryptedString)
        {
            return ConfigurationStore.Decrypt(encryptedString);
        }

        public Settings GetSettings()
        {
            return _currentSettings;
        }

        /// <summary>
        /// Resets (clears) the configuration to empty settings.
        /// </summary>
        public void ResetConfiguration()
        {
            // Deleting the file makes the reload below take the next path: converting the old XML
            // file if it exists, otherwise writing empty settings.
            FileSystemUtilities.DeleteFile(_currentSettings.SettingsFilePath);
            ReinitializeConfiguration();
        }

        /// <summary>
        /// Saves the configuration and reloads it from the disk.
        /// </summary>
        public void SaveConfiguration()
        {
            // Writes to the path that was loaded, so a changed SettingsFilePath changes where the
            // file goes.
            JsonUtilities.SerializeJsonObject(_currentSettings.SettingsFilePath, _currentSettings);

            // Reloading from disk means callers only ever see what was actually written.
            ReinitializeConfiguration();
        }

        /// <summary>
        /// Load the configuration classes based on the Save-To-JaldaLin exe config file.
        /// Will look for a previous version file (XML) and convert to new file if needed
        /// </summary>
        private Settings LoadConfiguration()
        {
            //Load what we need
            var jsonConfigFilePath = ConfigurationStore.GetConfigurationFilePath();

            // An existing JSON file always wins, so the old XML file is never converted twice.
            if (File.Exists(jsonConfigFilePath))
            {
                var jsonSettings = JsonUtilities.DeserializeJsonFile<Settings>(jsonConfigFilePath);
                // The path is set after loading, so the stored value in the file is replaced by
                // the real path.
                jsonSettings.SettingsFilePath = jsonConfigFilePath;
                return jsonSettings;
            }

            var xmlConfigFilePath = ConfigurationStore.GetPreviousConfigurationFilePath();

            if (File.Exists(xmlConfigFilePath))
            {
                var jsonSettings = JsonUtilities.ConvertXmlConfigToJsonConfig(xmlConfigFilePath, jsonConfigFilePath);
                jsonSettings.SettingsFilePath = jsonConfigFilePath;
                return jsonSettings;
            }

            var settings = new Settings
            {
                SettingsFilePath = jsonConfigFilePath,
                Sites = new List<Site>()
            };
            // The empty settings are written to disk, so the next start finds a JSON file.
            JsonUtilities.SerializeJsonObject(jsonConfigFilePath, settings);
            return settings;
        }

        /// <summary>
        /// Reinitializes the configuration from the disk.
        /// </summary>
        private void ReinitializeConfiguration()
        {
            _currentSettings = LoadConfiguration();
        }
    }
}
