/*
 * Reports uploads only by writing to a logger: each registered file gets a report object that logs
 * its progress at debug level and keeps no other record.
 */
using System.Threading.Tasks;
using JaldaLin.Application.WebApi.Events;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Uploader.Reporting;

namespace SaveToJaldaLin.Headless.Service.Reporting
{
  public class LogReportManager : IDocumentUploadReportManager
  {
    public LogReportManager(ILogger optionalLog)
    {
      _optionalLog = optionalLog;
    }
    /// <summary>
    /// Static, so all reports and all manager instances write to the logger from the latest
    /// constructor call; a null logger silences them.
    /// </summary>
    private static ILogger _optionalLog;

    public Task<IDocumentUploadReport> RegisterNewDocumentUploadAsync(string filePath)
    {
      return Task.FromResult<IDocumentUploadReport>(new LogDocumentUploadReport(filePath));
    }

    private class LogDocumentUploadReport : IDocumentUploadReport
    {
      private string _filePath;
      private WebApiClientRequestStatus? _knownRequestStatus;

      public LogDocumentUploadReport(string filePath)
      {
        _filePath = filePath;
      }

      public Task NotifyUploadProgressAsync(WebApiClientRequestProgressReport progressReport)
      {
        // Logs only on a status change, an error message or completion; the known status starts as
        // null, so the first report with a status is logged.
        if (progressReport.Status != _knownRequestStatus ||
            !string.IsNullOrEmpty(progressReport.ErrorMessage) ||
            progressReport.IsCompleted)
        {
          _optionalLog?.LogDebug($"Upload progress report for '{_filePath}'. Status: {progressReport.Status}, Completed: {progressReport.IsCompleted}, Error: {progressReport.ErrorMessage ?? "none"}");
        }

        _knownRequestStatus = progressReport.Status;
        return Task.FromResult(0);
      }
    }
  }
}
