/*
 * Document uploader whose request carries only a fixed document state id. The web client, backup
 * folder and rejected folder are handed on to the DocumentUploader base.
 */
using JaldaLin.Application.WebApi;
using JaldaLin.Services.Contracts.Documents;
using Microsoft.Extensions.Logging;

namespace SaveToJaldaLin.Uploader.Uploaders;

internal class GenericDocumentUploader : DocumentUploader<DocumentFileDto>
{
    private readonly string _documentStateId;

    public GenericDocumentUploader(WebApiClient webClient, string backupFolder, string rejectedFolder, string documentStateId, ILogger optionalLog = null)
        : base(webClient, backupFolder, rejectedFolder, optionalLog)
    {
        _documentStateId = documentStateId;
    }

    /// <summary>
    /// Each call returns a new DTO, so requests share nothing but the state id.
    /// </summary>
    protected override DocumentFileDto CreateRequest()
    {
        return new DocumentFileDto
        {
            DocumentStateId = _documentStateId
        };
    }
}
