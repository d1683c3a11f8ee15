/*
 * Fixes the generic site uploader to the headless client configuration type and passes its upload
 * manager, site configuration and optional logger unchanged to the base class.
 */
using JaldaLin.Services.Contracts.Configuration;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Uploader;
using SaveToJaldaLin.Uploader.Configuration;

namespace SaveToJaldaLin.Headless.Service.Uploaders
{
  public class SiteUploadManager : DocumentSiteUploadManager<HeadlessSaveToJaldaLinClientConfigurationDto>
  {
    public SiteUploadManager(
      DocumentUploadManager uploadManager,
      IDocumentSiteConfiguration siteConfiguration,
      ILogger optionalLogger = null)
      : base(uploadManager, siteConfiguration, optionalLogger)
    { }
  }
}
