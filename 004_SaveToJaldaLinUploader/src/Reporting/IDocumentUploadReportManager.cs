/*
 * Creates a progress report for each document upload, keyed by the file's path.
 */
using System.Threading.Tasks;

namespace SaveToJaldaLin.Uploader.Reporting;

public interface IDocumentUploadReportManager
{
    Task<IDocumentUploadReport> RegisterNewDocumentUploadAsync(string filePath);
}
