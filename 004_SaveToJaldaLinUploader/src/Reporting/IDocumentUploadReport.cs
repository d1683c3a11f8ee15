/*
 * Receives progress reports for one document's upload request.
 */
using System.Threading.Tasks;
using JaldaLin.Application.WebApi.Events;

namespace SaveToJaldaLin.Uploader.Reporting;

public interface IDocumentUploadReport
{
    Task NotifyUploadProgressAsync(WebApiClientRequestProgressReport progressReport);
}
