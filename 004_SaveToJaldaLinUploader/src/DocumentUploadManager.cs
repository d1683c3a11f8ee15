using JaldaLin.Validations;
using Microsoft.Extensions.Logging;
using SaveToJaldaLin.Uploader.Configuration;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SaveToJaldaLin.Uploader
{
	/// <summary>
	/// Coordinates the upload of documents and records logs regarding the
	/// outcome.
	/// </summary>
	/// <remarks>
	/// Callers are responsible for calling <see cref="Dispose"/> after usage.
	/// </remarks>
	public class DocumentUploadManager
		: IDisposable
	{
		private readonly Reporting.IDocumentUploadReportManager _reportingManager;
		private readonly ILogger? _optionalLog;
		private readonly JaldaLin.Multithreading.TaskConcurrencyLimiter _concurrencyTaskLimiter;

		/// <summary>
		/// Initializes a new instance of <see cref="DocumentUploadManager"/>.
		/// </summary>
		/// <param name="uploadReportManager">The upload report manager.</param>
		/// <param name="optionalLog">The optional log.</param>
		public DocumentUploadManager(
			Reporting.IDocumentUploadReportManager uploadReportManager,
			ILogger? optionalLog = null)
		{
			Requires.NotNull(uploadReportManager, nameof(uploadReportManager));

			_optionalLog = optionalLog;

			_reportingManager = uploadReportManager;

			// Defaults to two concurrent uploads. MaximumConcurrentUploads can change this.
			_concurrencyTaskLimiter = new JaldaLin.Multithreading.TaskConcurrencyLimiter(
				maximumConcurrencyLevel: 2,
				log: _optionalLog);
		}

		/// <summary>
		/// Maximums the concurrent uploads.
		/// </summary>
		public int MaximumConcurrentUploads
		{
			get => _concurrencyTaskLimiter.MaximumConcurrencyLevel;
			set => _concurrencyTaskLimiter.MaximumConcurrencyLevel = value;
		}

		#region "Public Methods"

		/// <summary>
		/// Releases resources associated with this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(managedDispose: true);
			GC.SuppressFinalize(this);
		}

		internal async Task UploadDocumentAsync(
			string filePath,
			DocumentUploader documentUploader,
			CancellationToken reservationCancellationToken,
			CancellationToken uploadCancellationToken)
		{

			_optionalLog?.LogInformation($"Discovered '{filePath}'. Attempting to acquire a lock...");

			bool retryUpload;

			do
			{
				retryUpload = false;

				// A fresh linked source is made for each attempt and disposed before the next one.
				using (var combinedCancellationTokenSource =
					CancellationTokenSource.CreateLinkedTokenSource(reservationCancellationToken, uploadCancellationToken))
				{
					try
					{
						// The limiter slot is taken before the file lock, so at most
						// MaximumConcurrentUploads files are locked at once. Both are released on
						// leaving this block, so the retry delay holds neither.
						using (await _concurrencyTaskLimiter.WaitAsync(combinedCancellationTokenSource.Token))
						using (var fileLockToken = new JaldaLin.Multithreading.FileStreamReservationLockToken(
							filePath,
							FileMode.Open,
							FileAccess.ReadWrite,
							optionalLog: _optionalLog))
						{
							await fileLockToken.AcquireLockAsync(combinedCancellationTokenSource.Token);

							// Each attempt, including every retry, registers a new report, and
							// only once the lock is held.
							var report = await _reportingManager.RegisterNewDocumentUploadAsync(filePath);

							// Only the upload token is passed here. Cancelling the reservation
							// token stops waiting for a slot or lock, but not an upload already
							// running.
							await documentUploader.UploadFileAsync(
								fileLockToken,
								report,
								uploadCancellationToken);
						}
					}
					catch (FileNotFoundException)
					{
						// A removed file ends the loop without a retry.
						_optionalLog?.LogInformation($"File '{filePath}' was removed prior to being able to obtain a lock.");
					}
					catch (OperationCanceledException)
					{
						// Rethrown so that cancellation is not treated as retryable by the general
						// handler below.
						throw;
					}
					catch (Exception ex)
					{
						// All other exceptions are considered to be retryable
						retryUpload = true;
						_optionalLog?.LogInformation(ex, $"File '{filePath}' could not be uploaded. The operation will be retried.");

						// Sleep for some time before potentially retrying the upload
						await Task.Delay(
							TimeSpan.FromMinutes(1),
							combinedCancellationTokenSource.Token);
					}
				}
			}
			while (retryUpload);
		}

		#endregion "Public Methods"

		#region "Private Methods"


		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		/// <param name="managedDispose">If true, dispose of managed resources. If false, do not dispose of managed resources.</param>
		protected virtual void Dispose(bool managedDispose)
		{
			if (managedDispose)
			{
				_concurrencyTaskLimiter.Dispose();
			}
		}

		#endregion "Private Methods"
	}
}
