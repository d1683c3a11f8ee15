/*
 * Uploads one reserved file and then relocates it according to the outcome. The base class obtains
 * the locked stream and runs the upload that a subclass defines. On success it copies the file to
 * the backup folder, and on validation errors to the rejected folder; in both cases it then
 * deletes the original. Any other failed result throws before the move, so the file is left at its
 * path. The generic subclass performs the upload as a web API create call, with the file attached,
 * a request built for each upload and optional progress reporting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldaLin.Application.WebApi;
using JaldaLin.Extensions;
using JaldaLin.IO;
using JaldaLin.Multithreading;
using JaldaLin.Validations;
using JaldaLin.Validations.Errors;
using JaldaLin.Validations.Metadata;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Uploader.Exceptions;
using SaveToJaldaLin.Uploader.Extensions;
using SaveToJaldaLin.Uploader.Reporting;

namespace SaveToJaldaLin.Uploader
{
    abstract class DocumentUploader
    {
        /// <summary>
        /// May be null; it is used only through the null-conditional operator or passed on.
        /// </summary>
        private readonly ILogger _optionalLog;
        /// <summary>
        /// When null or empty, the copy is skipped, so a successful upload only deletes the
        /// original.
        /// </summary>
        private readonly string _backupFolder;
        /// <summary>
        /// Follows the same rule as the backup folder, for uploads rejected by validation.
        /// </summary>
        private readonly string _rejectedFolder;
        private readonly WebApiClient _webClient;

        protected DocumentUploader(WebApiClient webClient, string backupFolder, string rejectedFolder, ILogger optionalLog = null)
        {
            Requires.NotNull(webClient, nameof(webClient));

            _webClient = webClient;
            _backupFolder = backupFolder;
            _rejectedFolder = rejectedFolder;
            _optionalLog = optionalLog;
        }

        /// <summary>
        /// Subclass hook that performs the transfer; its OperationResult decides between backup,
        /// reject and throw below.
        /// </summary>
        protected abstract Task<OperationResult> UploadFileAsync(FileStream fileStream, WebApiClient webClient, IDocumentUploadReport report, CancellationToken cancellationToken);

        /// <summary>
        /// This method owns the stream: the using block disposes it, and after a success or a
        /// validation failure the file is first moved and deleted.
        /// </summary>
        public async Task UploadFileAsync(IResourceReservationLockToken<FileStream> fileStreamLockToken, IDocumentUploadReport uploadReport, CancellationToken uploadCancellationToken)
        {
            var successfulUpload = false;

            // Waiting for the reservation honours the upload token, so a cancellation can end the
            // call before any upload begins.
            using (var fileStream = await fileStreamLockToken.GetResourceAsync(uploadCancellationToken))
            {
                var filePath = fileStream.Name;

                _optionalLog?.LogInformation($"File stream lock obtained for '{filePath}'. Starting upload...");

                // Obtaining the reservation may take time, so cancellation is checked again before
                // the network call; throwing here leaves the file untouched.
                uploadCancellationToken.ThrowIfCancellationRequested();

                // Upload
                var uploadResult = await UploadFileAsync(fileStream, _webClient, uploadReport, uploadCancellationToken);

                if (uploadResult.Success)
                {
                    successfulUpload = true;
                    _optionalLog?.LogInformation($"File '{filePath}' was successfully uploaded.");
                }
                // Report all validation errors in to the log, but do not retry
                else if (uploadResult.Errors.OfType<ValidationError>().Any())
                {
                    _optionalLog?.LogWarning($"The upload for the file '{filePath}' encountered validation errors ({uploadResult.ToLogMessage()}). The upload is not going to be retried.");
                }
                // Server is not reachable or overloaded, retry
                else
                {
                    // Throwing skips both the move and the delete, so the using block only closes
                    // the stream and the file stays where it was.
                    throw new WebServicesSaveToJaldaLinUploaderException($"The upload for the file '{filePath}' encountered errors ({uploadResult.ToLogMessage()}). The upload is going to be retried.");
                }

                if (successfulUpload)
                {
                    await MoveToFolderAndCloseStreamAsync(fileStream, _backupFolder);
                }
                else
                {
                    await MoveToFolderAndCloseStreamAsync(fileStream, _rejectedFolder);
                }
            }
        }

        /// <summary>
        /// The stream is disposed before deleting because an open handle would block the delete.
        /// </summary>
        private void DeleteFileAndCloseStream(FileStream originalFileStream)
        {
            // Setting the length to zero is required - otherwise, the file may not be deleted properly
            originalFileStream.SetLength(0);
            originalFileStream.Dispose();

            // A stream's Name remains readable after Dispose, so the path is taken from the closed
            // stream.
            FileSystemUtilities.DeleteFile(originalFileStream.Name);
        }

        /// <summary>
        /// A failed copy still reaches the finally block, so the original is deleted even when no
        /// copy was written.
        /// </summary>
        private async Task MoveToFolderAndCloseStreamAsync(FileStream originalFileStream, string destinationFolder)
        {
            try
            {

                if (!string.IsNullOrEmpty(destinationFolder))
                {
                    var originalFilePath = originalFileStream.Name;
                    _optionalLog?.LogInformation($"Moving file '{originalFilePath}' to '{destinationFolder}'");

                    // The folder is created on demand, so a missing backup or rejected folder does
                    // not make the move fail.
                    if (!Directory.Exists(destinationFolder))
                    {
                        Directory.CreateDirectory(destinationFolder);
                    }

                    // The lock token supplies the destination stream and is disposed once the copy
                    // ends.
                    using (var destinationLock = new UniqueFileStreamReservationLockToken(destinationFolder, originalFileStream.Name, _optionalLog))
                    {
                        var destinationFileStream = await destinationLock.GetResourceAsync();

                        // The upload read from this stream, so the position is reset to copy the
                        // whole file rather than only what is left after the upload.
                        originalFileStream.Position = 0;
                        originalFileStream.CopyTo(destinationFileStream);
                    }
                }
            }
            // Make sure the original file is deleted, even in the event of a failure
            finally
            {
                DeleteFileAndCloseStream(originalFileStream);
            }
        }
    }

    abstract class DocumentUploader<TRequest> : DocumentUploader
        where TRequest : class
    {
        /// <summary>
        /// Called once per upload, so each create call gets a new request object.
        /// </summary>
        protected abstract TRequest CreateRequest();

        public DocumentUploader(WebApiClient webClient, string backupFolder, string rejectedFolder, ILogger optionalLog = null) : base(webClient, backupFolder, rejectedFolder, optionalLog)
        {
        }

        protected override async Task<OperationResult> UploadFileAsync(FileStream fileStream, WebApiClient webClient, IDocumentUploadReport report, CancellationToken cancellationToken)
        {
            // A null report is replaced by an already-completed Task<bool>, so progress updates
            // are then ignored without error.
            return await webClient.CreateAsync(CreateRequest(), requestOptions => requestOptions
                .WithFileUpload(fileStream, fileStream.Name)
                .WithCancellationToken(cancellationToken)
                .WithProgressUpdate(async uploadProgress => await (report?.NotifyUploadProgressAsync(uploadProgress) ?? Task.FromResult(true))));
        }
    }
}
