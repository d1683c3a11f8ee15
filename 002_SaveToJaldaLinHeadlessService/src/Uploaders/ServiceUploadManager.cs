/*
 * Checks the configured folders, then keeps one uploader per site running until the service stops.
 * Each site run is an async task keyed in a dictionary. The monitor waits for any run to end,
 * disposes its linked cancellation source, logs the outcome and restarts the run after the
 * configured delay, unless the services block uploads for that site. Each run resolves its site
 * configuration and SiteUploadManager from a unit of work of the static SiteScope, which must be
 * set before UploadDocumentsAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldaLin.Application.Ioc;
using JaldaLin.Ioc;
using JaldaLin.Multithreading;
using JaldaLin.Validations;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Exceptions;
using SaveToJaldaLin.Headless.Service.Configuration;
using SaveToJaldaLin.Uploader;
using SaveToJaldaLin.Uploader.Exceptions;

namespace SaveToJaldaLin.Headless.Service.Uploaders
{
  public class ServiceUploadManager
  {
    private readonly HeadlessServicePersistentConfiguration _configuration;
    private readonly ILogger _optionalLog;
    public static IUnitOfWorkScope SiteScope;

    public ServiceUploadManager(HeadlessServicePersistentConfiguration configuration, ILogger optionalLog = null)
    {
      Requires.NotNull(configuration, nameof(configuration));

      _optionalLog = optionalLog;
      _configuration = configuration;
    }

    /// <summary>
    /// Paths are trimmed and lower-cased before they are compared, so " C:\In" and "c:\in" count as
    /// the same folder. Empty source paths fail, while empty rejected or backup paths are just
    /// dropped. Only source folders are checked for duplicates and for overlap with the other two
    /// lists.
    /// </summary>
    public void ValidateConfiguration()
    {
      _optionalLog?.LogInformation("Validating configuration");

      string[] sourceFolders = _configuration.SiteConfigurations.SelectMany(
        siteConfiguration => siteConfiguration.UploadFolders.Select(uploadFolderConfiguration => uploadFolderConfiguration.SourceFolder?.Trim()?.ToLowerInvariant())).ToArray();

      string[] rejectedFolders = _configuration.SiteConfigurations.SelectMany(
        siteConfiguration => siteConfiguration.UploadFolders.Select(uploadFolderConfiguration => uploadFolderConfiguration.RejectedFolder?.Trim()?.ToLowerInvariant())).Where(rejectedFolder => !string.IsNullOrEmpty(rejectedFolder)).ToArray();

      string[] backupFolders = _configuration.SiteConfigurations.SelectMany(
        siteConfiguration => siteConfiguration.UploadFolders.Select(uploadFolderConfiguration => uploadFolderConfiguration.BackupFolder?.Trim()?.ToLowerInvariant())).Where(backupFolder => !string.IsNullOrEmpty(backupFolder)).ToArray();

      if (sourceFolders.Any(folder => string.IsNullOrEmpty(folder)))
      {
        throw new InvalidOperationException("The list of source folders contains invalid entries");
      }

      if (sourceFolders.Distinct().Count() != sourceFolders.Length)
      {
        throw new InvalidOperationException("The list of source folders contains duplicates");
      }
      
      if (sourceFolders.Intersect(rejectedFolders).Any())
      {
        throw new InvalidOperationException("Rejected folders can't be used as source folders");
      }

      if (sourceFolders.Intersect(backupFolders).Any())
      {
        throw new InvalidOperationException("Backup folders can't be used as source folders");
      }

      // A path that is not rooted throws InvalidOperationException directly. Any failure inside
      // the try, from creating the folder to the write-and-read check with a random .tmp file, is
      // wrapped in a validation exception that names the folder.
      foreach (string folder in sourceFolders.Concat(rejectedFolders).Concat(backupFolders))
      {
        if (!Path.IsPathRooted(folder))
        {
          throw new InvalidOperationException($"Path '{folder}' must be rooted");
        }
        try
        {
          Directory.CreateDirectory(folder);
          using (var tempFileReservationToken = new UniqueFileStreamReservationLockToken(folder, Path.ChangeExtension(Guid.NewGuid().ToString("N"), "tmp"), _optionalLog))
          {
            // test to view if read access is available
            string uploadFileName = null;
            try
            {
              // Creating the reserved file proves write access; reopening it by name for reading
              // with no sharing proves read access.
              using (var uploadFileStream = tempFileReservationToken.GetResourceAsync().GetAwaiter().GetResult())
              {
                uploadFileName = uploadFileStream.Name;
              }
              using (var readTestUploadFileStream = File.Open(uploadFileName, FileMode.Open, FileAccess.Read, FileShare.None))
              { }
            }
            finally
            {
              // The probe file is deleted even if the read test fails, but only once its name is
              // known.
              if (uploadFileName != null)
              {
                JaldaLin.IO.FileSystemUtilities.DeleteFile(uploadFileName);
              }
            }
          }
        }
        catch (Exception exc)
        {
          throw new SaveToJaldaLinGenericValidationException(exc, $"Unable to access the path '{folder}'. Ensure the proper permissions have been set for the service.");
        }
      }
    }

    public async Task UploadDocumentsAsync(CancellationToken serviceStoppingCancellationToken)
    {
      _optionalLog?.LogInformation("Reading the configuration");

      var siteUploaders = new Dictionary<Task, SiteUploaderInfo>();

      foreach (Site siteConfiguration in _configuration.SiteConfigurations)
      {
        SiteUploaderInfo siteUploaderInfo = PrepareSiteUploader(siteConfiguration, serviceStoppingCancellationToken);
        siteUploaders.Add(siteUploaderInfo.Task, siteUploaderInfo);
      }

      // Returns control to the caller before the monitoring loop runs; the site uploaders started
      // above have already run up to their first await.
      await Task.Yield();
      await MonitorSiteUploaders(siteUploaders, serviceStoppingCancellationToken);
    }

    private async Task MonitorSiteUploaders(IDictionary<Task, SiteUploaderInfo> activeSiteUploaders, CancellationToken serviceStoppingCancellationToken)
    {
      try
      {
        while (activeSiteUploaders.Count > 0)
        {
          // Once stopping is requested this throws, ending the loop as cancelled; the finally
          // block then waits for the remaining uploaders.
          serviceStoppingCancellationToken.ThrowIfCancellationRequested();

          Task finishedSiteUploader = await Task.WhenAny(activeSiteUploaders.Keys);

          // The continue goes back to the throw above instead of reviving the finished uploader.
          if (serviceStoppingCancellationToken.IsCancellationRequested)
          {
            // stop the uploaders
            continue;
          }

          SiteUploaderInfo siteUploaderInfo = activeSiteUploaders[finishedSiteUploader];
          activeSiteUploaders.Remove(finishedSiteUploader);
          // The finished uploader's linked source is released, so revives don't pile up
          // registrations on the service token.
          siteUploaderInfo.UploadCancellationTokenSource.Dispose();

          // Normal completion and unexpected failures are both revived after this delay; only a
          // blocked-uploads exception drops the site until the service restarts.
          TimeSpan reviveDelay = _configuration.DefaultReviveSiteUploaderTimeDelay;
          bool performRevive = true;
          try
          {
            // Awaiting the finished task rethrows its exception so that the outcome can be
            // classified.
            await finishedSiteUploader;
          }
          catch (UploadsBlockedSaveToJaldaLinUploaderException)
          {
            performRevive = false;
            _optionalLog?.LogWarning("A site uploader was rejected by the JaldaLin services. The site uploader will be terminated and can only be revived by restarting the service.");
          }
          catch (Exception exc)
          {
            _optionalLog?.LogError(exc, $"A site updater failed unexpectedly and will retry in {reviveDelay}.");
          }

          // if the task has completed, restart it in a bit
          if (performRevive)
          {
            // wait a bit to retry
            siteUploaderInfo = PrepareSiteUploader(siteUploaderInfo.Site, serviceStoppingCancellationToken, reviveDelay);
            activeSiteUploaders.Add(siteUploaderInfo.Task, siteUploaderInfo);
          }

        }
      }
      finally
      {
        if (activeSiteUploaders.Count > 0)
        {
          await Task.WhenAll(activeSiteUploaders.Keys);
        }
      }
    }

    private SiteUploaderInfo PrepareSiteUploader(Site site, CancellationToken serviceStoppingCancellationToken, TimeSpan? activationDelay = null)
    {
      var siteUploaderCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(serviceStoppingCancellationToken);
      CancellationToken uploadCancellationToken = siteUploaderCancellationTokenSource.Token;
      // The service token is passed for the activation delay and the linked token for uploads;
      // cancelling the service token cancels both.
      Task siteUploader = UploadSiteDocumentsAsync(site, serviceStoppingCancellationToken, uploadCancellationToken, activationDelay);
      return new SiteUploaderInfo {Site = site, MonitoringCancellationToken = serviceStoppingCancellationToken, Task = siteUploader, UploadCancellationTokenSource = siteUploaderCancellationTokenSource};
    }

    private async Task UploadSiteDocumentsAsync(Site site, CancellationToken monitoringCancellationToken, CancellationToken uploadCancellationToken, TimeSpan? activationDelay = null)
    {
      if (activationDelay.HasValue)
      {
        // Revived runs wait here on the service token, so stopping ends the wait at once with a
        // cancellation.
        await Task.Delay(activationDelay.Value, monitoringCancellationToken);
      }

      // Each run resolves its configuration and uploader within a unit of work that is disposed
      // when the run ends.
      using (var unitOfWork = SiteScope.CreateUnitOfWork())
      {
        var siteConfiguration = unitOfWork.Resolve<DocumentSiteConfiguration>();
        // Fills the configuration before the uploader, which depends on
        // IDocumentSiteConfiguration, is resolved from the same unit of work; a second Initialize
        // on one instance throws.
        siteConfiguration.Initialize(site);

        var siteUploader = unitOfWork.Resolve<SiteUploadManager>();

        await siteUploader.UploadDocumentsAsync(monitoringCancellationToken, uploadCancellationToken);
      }
    }
  }
}
