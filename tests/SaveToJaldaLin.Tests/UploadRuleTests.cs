/*
 * Drives DocumentUploadManager with a scripted uploader over real files. It checks where a file
 * ends up after a success, a validation error or another error, and how operation results become
 * log and user messages. The constructor gives each test its own root folder, which Dispose
 * deletes. ScriptedUploader answers every upload with a fixed result and records what it read,
 * while CountingReportManager counts registered uploads.
 */
using System.Net;
using JaldaLin.Application.WebApi;
using JaldaLin.Validations.Errors;
using JaldaLin.Validations.Metadata;
using SaveToJaldaLin.Uploader;
using SaveToJaldaLin.Uploader.Extensions;
using SaveToJaldaLin.Uploader.Reporting;
using Xunit;

namespace SaveToJaldaLin.Tests;

public class UploadRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a distinct root folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "stjl-" + Guid.NewGuid().ToString("N"));

    public UploadRuleTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task A_successful_upload_moves_the_file_beside_an_existing_backup_of_the_same_name()
    {
        var (source, backup) = (Folder("in"), Folder("backup"));
        // A backup with the same name already exists, so the moved file is expected as "a (1).txt"
        // and the older copy stays untouched.
        File.WriteAllText(Path.Combine(backup, "a.txt"), "older");
        var file = Write(source, "a.txt", "newer");
        var uploader = new ScriptedUploader(backup, Folder("rejected"), Succeeded());

        await Upload(file, uploader);

        Assert.False(File.Exists(file));
        Assert.Equal("older", File.ReadAllText(Path.Combine(backup, "a.txt")));
        Assert.Equal("newer", File.ReadAllText(Path.Combine(backup, "a (1).txt")));
        Assert.Equal(new[] { "newer" }, uploader.UploadedContents);
    }

    [Fact]
    public async Task A_validation_error_moves_the_file_to_the_rejected_folder_and_without_one_deletes_it()
    {
        var rejected = Folder("rejected");
        var kept = Write(Folder("in"), "kept.txt", "kept");
        var dropped = Write(Folder("in2"), "dropped.txt", "dropped");

        await Upload(kept, new ScriptedUploader(Folder("backup"), rejected, Failed(new ValidationError { Message = "rejected" })));
        // An empty rejected-folder path leaves nowhere to move the file, so the file is expected
        // to be deleted.
        await Upload(dropped, new ScriptedUploader(Folder("backup"), "", Failed(new ValidationError { Message = "rejected" })));

        Assert.Equal("kept", File.ReadAllText(Path.Combine(rejected, "kept.txt")));
        Assert.False(File.Exists(kept));
        Assert.False(File.Exists(dropped));
        // Neither failed upload may reach the backup folder; Folder returns the same existing
        // folder created above.
        Assert.Empty(Directory.GetFiles(Folder("backup")));
    }

    [Fact]
    public async Task Another_error_leaves_the_file_in_place_to_be_retried()
    {
        var file = Write(Folder("in"), "retry.txt", "retry");
        var uploader = new ScriptedUploader(Folder("backup"), Folder("rejected"), Failed(new Error { Message = "busy" }));
        using var stopping = new CancellationTokenSource();

        var upload = Upload(file, uploader, stopping.Token);
        ServiceHarness.WaitFor(() => uploader.UploadedContents.Count == 1, "the first attempt");
        // The pause lets the manager run past the first failure; when the token is cancelled, the
        // file must still be in place and must have been sent only once.
        Thread.Sleep(200);
        stopping.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => upload);
        Assert.Equal("retry", File.ReadAllText(file));
        Assert.Single(uploader.UploadedContents);
    }

    [Fact]
    public async Task A_file_removed_before_its_lock_is_not_uploaded_nor_retried()
    {
        var uploader = new ScriptedUploader(Folder("backup"), Folder("rejected"), Succeeded());
        var reports = new CountingReportManager();

        // This path is never written, so the file is missing when the manager tries to take it;
        // neither an upload nor a report registration may follow.
        await Upload(Path.Combine(Folder("in"), "gone.txt"), uploader, default, reports);

        Assert.Empty(uploader.UploadedContents);
        Assert.Equal(0, reports.Registered);
    }

    [Fact]
    public void Operation_results_read_as_log_and_user_messages()
    {
        var rejected = Failed(new ValidationError { Message = "Rejected", Details = "state", ValidationRules = { new ValidationRule { Message = "unknown state" }, new ValidationRule { Message = "too big" } } },
            new Error { Message = "Busy" });

        // ToLogMessage accepts a null result and reports it as invalid.
        Assert.Equal("invalid operation result", ((OperationResult)null!).ToLogMessage());
        Assert.Equal("successful operation result", Succeeded().ToLogMessage());
        // Each error is written as its type name, message, " - " and details, with its rule
        // messages comma-joined in brackets, and the errors are joined by ";". The plain Error has
        // no details, so its entry ends in "- ".
        Assert.Equal("errorneous operation result: JaldaLin.Validations.Errors.ValidationError:Rejected - state (unknown state,too big);JaldaLin.Validations.Errors.Error:Busy - ",
            rejected.ToLogMessage());
        // The user message puts each error on its own line; an error with rules adds a colon and
        // its rule messages separated by ", ".
        Assert.Equal("Rejected: unknown state, too big" + Environment.NewLine + "Busy", rejected.ToUserMessage());
    }

    private static OperationResult Succeeded() => new OperationResult { Success = true };

    private static OperationResult Failed(params Error[] errors) => new OperationResult { Errors = errors.ToList() };

    /// <summary>
    /// Creating a folder that already exists returns it, so calling Folder twice with one name
    /// yields the same path.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private static string Write(string folder, string name, string content)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static async Task Upload(string file, DocumentUploader uploader, CancellationToken cancellationToken = default, IDocumentUploadReportManager? reports = null)
    {
        using var manager = new DocumentUploadManager(reports ?? new CountingReportManager());
        // The same token fills both token parameters, so cancelling it reaches both.
        await manager.UploadDocumentAsync(file, uploader, cancellationToken, cancellationToken);
    }

    /// <summary>Answers every upload with the given result and keeps what it was sent.</summary>
    private class ScriptedUploader : DocumentUploader
    {
        private readonly OperationResult _answer;

        /// <summary>
        /// The web client points at a local address only to satisfy the base constructor; the
        /// override below never uses it.
        /// </summary>
        public ScriptedUploader(string backupFolder, string rejectedFolder, OperationResult answer)
            : base(new WebApiClient(new WebApiClientConfiguration(new Uri("http://localhost/"), new Version(4, 0)) { Credentials = new NetworkCredential() }), backupFolder, rejectedFolder)
        {
            _answer = answer;
        }

        public List<string> UploadedContents { get; } = new List<string>();

        protected override Task<OperationResult> UploadFileAsync(FileStream fileStream, WebApiClient webClient, IDocumentUploadReport report, CancellationToken cancellationToken)
        {
            // The list is locked because a test reads it from another thread while an upload may
            // still be adding to it.
            lock (UploadedContents)
                UploadedContents.Add(new StreamReader(fileStream).ReadToEnd());
            return Task.FromResult(_answer);
        }
    }

    private class CountingReportManager : IDocumentUploadReportManager
    {
        /// <summary>
        /// This is a public field so that Interlocked.Increment can take it by reference.
        /// </summary>
        public int Registered;

        public Task<IDocumentUploadReport> RegisterNewDocumentUploadAsync(string filePath)
        {
            Interlocked.Increment(ref Registered);
            return Task.FromResult<IDocumentUploadReport>(null!);
        }
    }
}
