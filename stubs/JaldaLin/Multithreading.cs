// Stand-in for the maker's JaldaLin library (not available here): concurrency limits and file reservations.
using Microsoft.Extensions.Logging;

namespace JaldaLin.Multithreading
{
    /// <summary>
    /// Gives out at most MaximumConcurrencyLevel slots at once; the level may change while slots are held.
    /// </summary>
    public class TaskConcurrencyLimiter : IDisposable
    {
        private readonly object _sync = new object();
        private readonly LinkedList<TaskCompletionSource<IDisposable>> _waiters = new LinkedList<TaskCompletionSource<IDisposable>>();
        private readonly ILogger _log;
        private int _maximumConcurrencyLevel;
        private int _activeSlots;
        private bool _disposed;

        public TaskConcurrencyLimiter(int maximumConcurrencyLevel, ILogger log = null)
        {
            _maximumConcurrencyLevel = maximumConcurrencyLevel;
            _log = log;
        }

        public int MaximumConcurrencyLevel
        {
            get
            {
                lock (_sync)
                    return _maximumConcurrencyLevel;
            }
            set
            {
                lock (_sync)
                    _maximumConcurrencyLevel = value;

                ReleaseWaiters();
            }
        }

        public Task<IDisposable> WaitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lock (_sync)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(TaskConcurrencyLimiter));

                if (_activeSlots < _maximumConcurrencyLevel)
                {
                    _activeSlots++;
                    return Task.FromResult<IDisposable>(new Slot(this));
                }

                var waiter = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
                var node = _waiters.AddLast(waiter);
                _log?.LogDebug($"Waiting for one of {_maximumConcurrencyLevel} slots.");

                cancellationToken.Register(() =>
                {
                    lock (_sync)
                    {
                        if (node.List == null)
                            return;
                        _waiters.Remove(node);
                    }

                    waiter.TrySetCanceled(cancellationToken);
                });

                return waiter.Task;
            }
        }

        public void Dispose()
        {
            TaskCompletionSource<IDisposable>[] waiters;
            lock (_sync)
            {
                _disposed = true;
                waiters = _waiters.ToArray();
                _waiters.Clear();
            }

            foreach (var waiter in waiters)
                waiter.TrySetException(new ObjectDisposedException(nameof(TaskConcurrencyLimiter)));
        }

        private void Release()
        {
            lock (_sync)
                _activeSlots--;

            ReleaseWaiters();
        }

        private void ReleaseWaiters()
        {
            while (true)
            {
                TaskCompletionSource<IDisposable> waiter;
                lock (_sync)
                {
                    if (_activeSlots >= _maximumConcurrencyLevel || _waiters.Count == 0)
                        return;

                    waiter = _waiters.First.Value;
                    _waiters.RemoveFirst();
                    _activeSlots++;
                }

                if (!waiter.TrySetResult(new Slot(this)))
                    Release();
            }
        }

        private sealed class Slot : IDisposable
        {
            private TaskConcurrencyLimiter _owner;

            public Slot(TaskConcurrencyLimiter owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _owner, null)?.Release();
            }
        }
    }

    public interface IResourceReservationLockToken<T> : IDisposable
    {
        Task<T> GetResourceAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Holds a file open for this process alone.
    /// </summary>
    public class FileStreamReservationLockToken : IResourceReservationLockToken<FileStream>
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(250);
        private readonly string _filePath;
        private readonly FileMode _fileMode;
        private readonly FileAccess _fileAccess;
        private readonly ILogger _optionalLog;
        private FileStream _fileStream;

        public FileStreamReservationLockToken(string filePath, FileMode fileMode, FileAccess fileAccess, ILogger optionalLog = null)
        {
            _filePath = filePath;
            _fileMode = fileMode;
            _fileAccess = fileAccess;
            _optionalLog = optionalLog;
        }

        /// <summary>
        /// Waits while another holds the file, until the token fires; a missing file throws
        /// <see cref="FileNotFoundException"/>.
        /// </summary>
        public async Task AcquireLockAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!File.Exists(_filePath))
                    throw new FileNotFoundException("The file to lock doesn't exist.", _filePath);

                try
                {
                    _fileStream = new FileStream(_filePath, _fileMode, _fileAccess, FileShare.None);
                    return;
                }
                catch (IOException ex) when (!(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
                {
                    _optionalLog?.LogDebug($"The file '{_filePath}' is in use, waiting for it.");
                }

                await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task<FileStream> GetResourceAsync(CancellationToken cancellationToken = default)
        {
            if (_fileStream == null)
                throw new InvalidOperationException("The lock on the file was not acquired.");

            return Task.FromResult(_fileStream);
        }

        public void Dispose()
        {
            _fileStream?.Dispose();
        }
    }

    /// <summary>
    /// Creates a new file in a folder, under the given name or, when that exists, under a numbered one.
    /// </summary>
    public class UniqueFileStreamReservationLockToken : IResourceReservationLockToken<FileStream>
    {
        private readonly string _folder;
        private readonly string _fileName;
        private readonly ILogger _optionalLog;
        private FileStream _fileStream;

        public UniqueFileStreamReservationLockToken(string folder, string fileName, ILogger optionalLog = null)
        {
            _folder = folder;
            _fileName = Path.GetFileName(fileName);
            _optionalLog = optionalLog;
        }

        public Task<FileStream> GetResourceAsync(CancellationToken cancellationToken = default)
        {
            var baseName = Path.GetFileNameWithoutExtension(_fileName);
            var extension = Path.GetExtension(_fileName);

            for (var attempt = 0; _fileStream == null; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var candidateName = attempt == 0 ? _fileName : $"{baseName} ({attempt}){extension}";
                var candidatePath = Path.Combine(_folder, candidateName);
                if (File.Exists(candidatePath))
                    continue;

                try
                {
                    _fileStream = new FileStream(candidatePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (File.Exists(candidatePath))
                {
                    _optionalLog?.LogDebug($"'{candidatePath}' was taken meanwhile, trying another name.");
                }
            }

            return Task.FromResult(_fileStream);
        }

        public void Dispose()
        {
            _fileStream?.Dispose();
        }
    }

    /// <summary>
    /// Runs actions on the synchronization context that was current when it was created.
    /// </summary>
    public class ContextAnchoredTaskFactory
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public Task Run(Action action, CancellationToken cancellationToken = default)
        {
            var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void Execute()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    completionSource.TrySetCanceled(cancellationToken);
                    return;
                }

                try
                {
                    action();
                    completionSource.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    completionSource.TrySetException(ex);
                }
            }

            if (_context == null)
                Execute();
            else
                _context.Post(_ => Execute(), null);

            return completionSource.Task;
        }
    }
}
