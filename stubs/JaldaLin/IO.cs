// Stand-in for the maker's JaldaLin library (not available here): file discovery and deletion.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace JaldaLin.IO
{
    public class FileSearchOptions
    {
        private FileSearchOptions(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }
        public bool OnlyAccessibleFiles { get; private set; }
        public bool ContinuousMonitoring { get; private set; }
        public ILogger Log { get; private set; }
        public CancellationToken CancellationToken { get; private set; }
        public Func<string, CancellationToken, Task> Callback { get; private set; }
        public bool RunCallbackSilently { get; private set; }

        public static FileSearchOptions In(string folder) => new FileSearchOptions(folder);

        public FileSearchOptions AccessibleOnly()
        {
            OnlyAccessibleFiles = true;
            return this;
        }

        public FileSearchOptions ActivateContinuousMonitoring()
        {
            ContinuousMonitoring = true;
            return this;
        }

        public FileSearchOptions EnableLogging(ILogger log)
        {
            Log = log;
            return this;
        }

        public FileSearchOptions SetCancellationToken(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            return this;
        }

        public FileSearchOptions SetCallback(Func<string, CancellationToken, Task> callback, bool runSilently = false)
        {
            Callback = callback;
            RunCallbackSilently = runSilently;
            return this;
        }
    }

    public static class FileSystemUtilities
    {
        private static readonly TimeSpan MonitoringInterval = TimeSpan.FromMilliseconds(500);

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Hands each file of the folder to the callback, callbacks running side by side. With continuous
        /// monitoring the folder is looked at again until the token fires, and a file is not handed again
        /// while its callback still runs. Once the token fires or a callback fails, no file is handed any
        /// more, and the callbacks already running are waited for before the failure or the cancellation is
        /// passed on.
        /// </summary>
        public static async Task GetFilesAsync(FileSearchOptions options)
        {
            var cancellationToken = options.CancellationToken;
            var runningCallbacks = new ConcurrentDictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
            var failures = new ConcurrentQueue<Exception>();

            while (!cancellationToken.IsCancellationRequested && failures.IsEmpty)
            {
                foreach (var filePath in Directory.GetFiles(options.Folder))
                {
                    if (runningCallbacks.ContainsKey(filePath) || (options.OnlyAccessibleFiles && !IsAccessible(filePath)))
                        continue;

                    // Entered before it starts, so that it can't finish and remove itself before it is entered.
                    var callback = new Task<Task>(() => RunCallbackAsync(options, filePath, runningCallbacks, failures));
                    runningCallbacks[filePath] = callback.Unwrap();
                    callback.Start(TaskScheduler.Default);
                }

                if (!options.ContinuousMonitoring)
                    break;

                try
                {
                    await Task.Delay(MonitoringInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }

            await Task.WhenAll(runningCallbacks.Values.ToArray()).ConfigureAwait(false);

            if (!failures.IsEmpty)
                throw new AggregateException(failures);

            cancellationToken.ThrowIfCancellationRequested();
        }

        private static async Task RunCallbackAsync(FileSearchOptions options, string filePath, ConcurrentDictionary<string, Task> runningCallbacks, ConcurrentQueue<Exception> failures)
        {
            try
            {
                await options.Callback(filePath, options.CancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (options.CancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                options.Log?.LogError(ex, $"Processing the file '{filePath}' failed.");
                if (!options.RunCallbackSilently)
                    failures.Enqueue(ex);
            }
            finally
            {
                runningCallbacks.TryRemove(filePath, out _);
            }
        }

        private static bool IsAccessible(string filePath)
        {
            try
            {
                using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
