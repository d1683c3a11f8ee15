/*
 * Holds the upload-folder list and web API client settings for one site, filled from a persisted
 * Site entry by Initialize. The constructor only keeps the service-wide configuration. Both
 * properties stay null until Initialize runs, and Initialize may run once per instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using JaldaLin.Application.WebApi;
using JaldaLin.Validations;
using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Uploader.Configuration;

namespace SaveToJaldaLin.Headless.Service.Configuration
{
  public class DocumentSiteConfiguration : IDocumentSiteConfiguration
  {
    private bool _initialized = false;
    private readonly HeadlessServicePersistentConfiguration _serviceConfiguration;

    public DocumentSiteConfiguration(HeadlessServicePersistentConfiguration serviceConfiguration)
    {
      Requires.NotNull(serviceConfiguration, nameof(serviceConfiguration));

      _serviceConfiguration = serviceConfiguration;
    }

    /// <summary>
    /// Builds the web API URL by putting the site's ClientId into the service-wide format with
    /// invariant culture, so format "{0}/api" with ClientId "abc" gives "abc/api". It also decrypts
    /// the stored secret through the configuration provider, and a second call throws.
    /// </summary>
    public void Initialize(Site siteConfiguration)
    {
      Requires.NotNull(siteConfiguration, nameof(siteConfiguration));
      Requires.ValidState(!_initialized, "The document site configuration was already initialized");

      SourceConfigurations = siteConfiguration.UploadFolders.Select(uploadFolderConfiguration => new DocumentSiteSourceConfiguration(uploadFolderConfiguration)).ToArray();
      WebApiClientConfiguration = WebApiClientConfigurationFactory.Create(string.Format(CultureInfo.InvariantCulture, _serviceConfiguration.JaldaLinWebServicesUrlFormat, siteConfiguration.ClientId), siteConfiguration.Token, _serviceConfiguration.ConfigurationProvider.Decrypt(siteConfiguration.EncryptedSecret));

      _initialized = true;
    }

    public WebApiClientConfiguration WebApiClientConfiguration { get; set; }
    public IEnumerable<IDocumentSiteSourceConfiguration> SourceConfigurations { get; set; }
  }
}
