using System;
using JaldaLin.Validations;
using System.Collections.Generic;
using SaveToJaldaLin.Configuration.PersistenceElements;

namespace SaveToJaldaLin.Configuration
{
    /// <summary>
    /// Creating an instance reads the settings file straight away, through the provider's
    /// constructor.
    /// </summary>
    public class HeadlessServicePersistentConfiguration
    {
        /// <summary>
        /// Every settings read below goes through this provider, so a save or reset on it is seen
        /// here too.
        /// </summary>
        readonly PersistentConfigurationProvider _fileConfiguration;

        public HeadlessServicePersistentConfiguration()
        {
            _fileConfiguration = new PersistentConfigurationProvider();
        }

        /// <summary>
        /// Re-read on every access, so a reload after a save or reset becomes visible without
        /// creating this object again.
        /// </summary>
        Settings SettingsConfiguration => _fileConfiguration.GetSettings();

        /// <summary>
        /// Ten seconds, fixed; it does not come from the settings file.
        /// </summary>
        public TimeSpan DefaultReviveSiteUploaderTimeDelay => TimeSpan.FromSeconds(10d);

        /// <summary>
        /// The public JaldaLin server URL format (with a host name placeholder)
        /// </summary>
        public string JaldaLinWebRootUrlFormat => string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["WebServiceUrl"])
            ? "https://{0}/"
            : JaldaLinWebServicesUrlFormat ?? "";

        /// <summary>
        /// The URL needed to access the JaldaLin REST service layer and exposed (with a host name placeholder).
        /// </summary>
        public string JaldaLinWebServicesUrlFormat
        {
            get
            {
                var webServiceUrl = System.Configuration.ConfigurationManager.AppSettings["WebServiceUrl"];
                return string.IsNullOrEmpty(webServiceUrl) ? JaldaLinWebRootUrlFormat + "api/" : webServiceUrl;
            }
        }

        /// <summary>
        /// Gets the configuration provider.
        /// </summary>
        /// <value>
        /// The configuration provider.
        /// </value>
        public PersistentConfigurationProvider ConfigurationProvider => _fileConfiguration;

        /// <summary>
        /// Gets the site configurations, ensuring that a default one is present if none can be found.
        /// </summary>
        /// <value>
        /// The site configurations.
        /// </value>
        public List<Site> SiteConfigurations
        {
            get
            {
                // When the loaded settings have no Sites list, one empty site with an empty folder
                // list is added to the in-memory settings only; it is written to disk at the next
                // save.
                if (SettingsConfiguration.Sites == null)
                {
                    SettingsConfiguration.Sites = new List<Site> { new Site() };
                    SettingsConfiguration.Sites[0].UploadFolders = new List<Folder>();
                }

                return SettingsConfiguration.Sites;
            }
        }
    }
}
