using JaldaLin.Application.WebApi;
using JaldaLin.Services.Contracts.DocumentManagement;
using log4net;
using System;

namespace SaveToJaldaLin.Uploader.Uploaders
{
    /// <summary>
    /// Uploads documents from the drop-folder queue. All folder handling and upload logic lives in
    /// the base DocumentUploader; this class only supplies the request type, so each upload starts
    /// from a new DropboxQueueDocumentUploadDto returned by CreateRequest. The constructor passes
    /// its arguments straight to the base, so null and folder checks happen there.
    /// </summary>
    internal class DropboxUploadQueueDocumentUploader : DocumentUploader<DropboxQueueDocumentUploadDto>
    {
        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of <see cref="DropboxUploadQueueDocumentUploader"/>
        /// </summary>
        /// <param name="webClient">An initialized instance of <see cref="WebApiClient"/></param>
        /// <param name="backupFolder">Where to backup files after successful upload</param>
        /// <param name="rejectedFolder">Where to backup rejected files</param>
        /// <param name="optionalLog">An optional instance of (log4net) <see cref="ILog"/> logger</param>
        /// <exception cref="ArgumentNullException">2 argument is <c>null</c></exception>
        /// <exception cref="DirectoryNotFoundException">3 or 4 argument is an invalid directory path</exception>
        /// <exception cref="ArgumentException">backup and rejected folders must be different</exception>
        public DropboxUploadQueueDocumentUploader(WebApiClient webClient, string backupFolder, string rejectedFolder, ILog optionalLog = null)
            : base(webClient, backupFolder, rejectedFolder, optionalLog) { }

        #endregion

        #region Override(s)

        /// <inheritdoc />
        protected override DropboxQueueDocumentUploadDto CreateRequest() => new DropboxQueueDocumentUploadDto();

        #endregion
    }
}
