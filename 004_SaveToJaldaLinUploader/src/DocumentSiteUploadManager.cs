/*
 * Runs a site's upload service in a loop that has no break, so it ends only by an exception. Each
 * pass opens a web API client and fetches the remote configuration, then applies it. It then
 * starts a continuous file monitor for every configured source folder and hands each discovered
 * file to the shared DocumentUploadManager, together with a GenericDocumentUploader bound to that
 * pass's client. A timer set to the configured refresh interval cancels the monitors, which ends
 * the pass, and the next pass fetches the configuration again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldaLin.Application.WebApi;
using JaldaLin.Extensions;
using JaldaLin.IO;
using JaldaLin.Services.Contracts.Configuration;
using JaldaLin.Validations;
using JaldaLin.Validations.Metadata;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Uploader.Configuration;
using SaveToJaldaLin.Uploader.Exceptions;
using SaveToJaldaLin.Uploader.Uploaders;

namespace SaveToJaldaLin.Uploader
{
    /// <summary>
    /// TRemoteConfigurationDto lets a caller fetch a derived configuration type, and an override of
    /// OnRemoteConfigurationReceived can act on its extra data.
    /// </summary>
    public class DocumentSiteUploadManager<TRemoteConfigurationDto>
        where TRemoteConfigurationDto : SaveToJaldaLinClientConfigurationDto
    {
        /// <summary>
        /// Shared across all passes; each received configuration overwrites its
        /// MaximumConcurrentUploads.
        /// </summary>
        private readonly DocumentUploadManager _uploadManager;
        private readonly IDocumentSiteConfiguration _siteConfiguration;
        /// <summary>
        /// May be null; it is used only through the null-conditional operator or passed on as it
        /// is.
        /// </summary>
        private readonly ILogger _optionalLogger;

        public DocumentSiteUploadManager(DocumentUploadManager uploadManager, IDocumentSiteConfiguration siteConfiguration, ILogger optionalLogger = null)
        {
            Requires.NotNull(uploadManager, nameof(uploadManager));
            Requires.NotNull(siteConfiguration, nameof(siteConfiguration));

            _optionalLogger = optionalLogger;
            _uploadManager = uploadManager;
            _siteConfiguration = siteConfiguration;
        }

        /// <summary>
        /// monitorCancellationToken stops the file monitors. uploadCancellationToken stops them too
        /// and is also given to every upload. Once either token is cancelled, the catch filter
        /// below no longer matches, so the method ends with the exception instead of starting
        /// another pass.
        /// </summary>
        public async Task UploadDocumentsAsync(CancellationToken monitorCancellationToken, CancellationToken uploadCancellationToken)
        {
            // Start the upload operation asynchronously.
            await Task.Yield();

            // Make sure we do not return from this method unless an unrecoverable error occurs or we are canceled
            while (true)
            {
                // A cancellation caused only by the refresh timer fails neither condition of the
                // filter below, so it is swallowed and the loop starts a new pass. Any other
                // exception, including a failed or restricted configuration, leaves the loop.
                try
                {
                    // A new client is made for each pass and disposed when the pass ends; the
                    // uploaders created during the pass hold this client.
                    using (var webApiClient = new WebApiClient(_siteConfiguration.WebApiClientConfiguration))
                    {
                        // Before any uploads are started, obtain an initial remote configuration - if this fails, we do not want to be starting any uploads at all anyways
                        var remoteConfiguration = await webApiClient
                            .GetAsync<TRemoteConfigurationDto>()
                            .ConfigureAwait(false);

                        // Throws when the call failed or access is restricted, so no monitor is
                        // started for this pass.
                        await OnRemoteConfigurationReceived(remoteConfiguration)
                            .ConfigureAwait(false);

                        // Example: a refresh interval of 60000 ms cancels this source about a
                        // minute after it is created. That cancels the linked token, stops every
                        // monitor and ends the pass, so the configuration is fetched again. The
                        // linked source also follows both caller tokens.
                        using (var configurationRefreshCancellationTokenSource = new CancellationTokenSource(remoteConfiguration.Data.ConfigurationRefreshIntervalMilliseconds))
                        using (var combinedMonitorCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(uploadCancellationToken, monitorCancellationToken, configurationRefreshCancellationTokenSource.Token))
                        {
                            // One monitoring task per source folder. The callback builds a fresh
                            // uploader for each discovered file, tied to this pass's client and
                            // that source's folders, and passes the upload token alongside the
                            // token the monitor provides.
                            var discoveryTasks = _siteConfiguration
                                .SourceConfigurations
                                .Select(sourceConfiguration =>
                                    FileSystemUtilities.GetFilesAsync(FileSearchOptions
                                        .In(sourceConfiguration.SourceFolder)
                                        .AccessibleOnly()
                                        .ActivateContinuousMonitoring()
                                        .EnableLogging(_optionalLogger)
                                        .SetCancellationToken(combinedMonitorCancellationTokenSource.Token)
                                        .SetCallback(async (discoveredFile, providedCancellationToken) => await _uploadManager.UploadDocumentAsync(discoveredFile, GetDocumentUploader(webApiClient, sourceConfiguration), providedCancellationToken, uploadCancellationToken), runSilently: true)))
                                .ToArray();

                            // With no source configurations, Task.WhenAll would complete at once
                            // and the loop would keep refetching the configuration without pause.
                            // The else branch waits on the linked token instead, so the refresh
                            // timer still paces the passes.
                            if (discoveryTasks.Length > 0)
                            {
                                // Wait for all monitoring tasks to complete - they should be running forever without completing - unless one of them encounters a non-resolvable exception
                                await Task
                                    .WhenAll(discoveryTasks)
                                    .ConfigureAwait(false);
                            }
                            else
                            {
                                // Still block until the upload operation is canceled (i.e.: application termination)
                                await combinedMonitorCancellationTokenSource.Token.ToTask();
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!monitorCancellationToken.IsCancellationRequested && !uploadCancellationToken.IsCancellationRequested)
                {
                }
            }
        }

        /// <summary>
        /// Validates the response and applies its concurrency limit; an override replaces both
        /// checks as well as the limit update.
        /// </summary>
        protected virtual Task OnRemoteConfigurationReceived(OperationResult<TRemoteConfigurationDto> remoteConfigurationResponse)
        {
            if (!remoteConfigurationResponse.Success)
            {
                // The failed response is attached to the exception.
                throw new WebServicesSaveToJaldaLinUploaderException("The remote configuration call failed", remoteConfigurationResponse);
            }

            _optionalLogger?.LogInformation($"Configuration received (max concurrent uploads: {remoteConfigurationResponse.Data.MaximumConcurrentUploads}, restricted: {remoteConfigurationResponse.Data.IsRestricted}, configuration refresh interval (ms): {remoteConfigurationResponse.Data.ConfigurationRefreshIntervalMilliseconds})"); // Intended: synchronous call

            // Applied before the restriction check, so a restricted response still updates the
            // limit.
            _uploadManager.MaximumConcurrentUploads = remoteConfigurationResponse.Data.MaximumConcurrentUploads;

            if (remoteConfigurationResponse.Data.IsRestricted)
            {
                // The refresh interval travels with the exception as a TimeSpan; for example,
                // 30000 ms becomes 30 seconds.
                throw new UploadsBlockedSaveToJaldaLinUploaderException("Access to the remote web services is restricted", TimeSpan.FromMilliseconds(remoteConfigurationResponse.Data.ConfigurationRefreshIntervalMilliseconds));
            }
            else
            {
                // Returns an already-completed task, since nothing in this method awaits.
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Each call builds a new GenericDocumentUploader for a single file, using the source's
        /// backup folder, rejected folder and DocumentStateId.
        /// </summary>
        private DocumentUploader GetDocumentUploader(WebApiClient webApiClient, IDocumentSiteSourceConfiguration sourceConfiguration)
        {
            return new GenericDocumentUploader(webApiClient, sourceConfiguration.BackupFolder, sourceConfiguration.RejectedFolder, sourceConfiguration.DocumentStateId, _optionalLogger);
        }
    }
}
