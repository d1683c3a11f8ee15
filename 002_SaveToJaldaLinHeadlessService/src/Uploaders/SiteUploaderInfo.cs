using System.Threading;
using System.Threading.Tasks;
using SaveToJaldaLin.Configuration.PersistenceElements;

namespace SaveToJaldaLin.Headless.Service.Uploaders
{
  /// <summary>
  /// Tracks one running site uploader so it can be restarted with the same site settings.
  /// </summary>
  public class SiteUploaderInfo
  {
    public CancellationToken MonitoringCancellationToken { get; set; }
    /// <summary>
    /// Created for each run; disposed when the monitor takes the ended run off its list.
    /// </summary>
    public CancellationTokenSource UploadCancellationTokenSource { get; set; }
    public Task Task { get; set; }
    public Site Site { get; set; }
  }
}
