using Newtonsoft.Json.Linq;
using SaveToJaldaLin.Configuration.PersistenceElements;
using Xunit;

namespace SaveToJaldaLin.Tests;

public class ServiceJobTests
{
    [Fact]
    public void Upload_sends_each_file_with_its_folders_document_state_then_backs_it_up_or_deletes_it()
    {
        using var harness = new ServiceHarness();
        string first = harness.Folder("in1"), second = harness.Folder("in2"), backup = harness.Folder("backup");
        harness.StartSite();
        // Beside it, a site as the setup saves it before any folder is added.
        var siteWithoutFolders = new Site { Name = "No folder yet", ClientId = $"localhost:{harness.Port}", UserName = "user", Token = "token-1", EncryptedSecret = ServiceHarness.ProtectSecret("secret-1") };
        harness.WriteSettings(new object[]
        {
            new { SourceFolder = first, BackupFolder = backup, DocumentStateId = "invoices" },
            new { SourceFolder = second, DocumentStateId = "contracts" }
        }, "token-1", "secret-1", siteWithoutFolders);
        File.WriteAllText(Path.Combine(first, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(first, "b.txt"), "bravo");
        File.WriteAllText(Path.Combine(second, "c.txt"), "charlie");

        harness.StartService();
        File.WriteAllText(Path.Combine(second, "d.txt"), "delta");

        ServiceHarness.WaitFor(() => Directory.GetFiles(first).Length + Directory.GetFiles(second).Length == 0, "the source folders to empty");
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(harness.Received, "invoices", "a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(harness.Received, "invoices", "b.txt")));
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(harness.Received, "contracts", "c.txt")));
        Assert.Equal("delta", File.ReadAllText(Path.Combine(harness.Received, "contracts", "d.txt")));
        Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void An_upload_that_outlasts_the_configuration_refresh_is_finished_and_stored_once()
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in"), backup = harness.Folder("backup");
        harness.StartSite(ServiceHarness.SiteConfiguration(refreshIntervalMilliseconds: 50));
        harness.WriteSettings(new[] { new { SourceFolder = source, BackupFolder = backup, DocumentStateId = "invoices" } });
        var content = RandomContent(64);
        File.WriteAllBytes(Path.Combine(source, "big.bin"), content);

        harness.StartService();

        ServiceHarness.WaitFor(() => File.Exists(Path.Combine(backup, "big.bin")), "the file to be backed up");
        Assert.Equal(new[] { "big.bin" }, Directory.GetFiles(Path.Combine(harness.Received, "invoices")).Select(Path.GetFileName));
        Assert.True(content.SequenceEqual(File.ReadAllBytes(Path.Combine(harness.Received, "invoices", "big.bin"))));
    }

    [Fact]
    public void Rejection_moves_the_file_to_the_rejected_folder_without_retrying()
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in"), rejected = harness.Folder("rejected");
        harness.StartSite();
        harness.WriteSettings(new[] { new { SourceFolder = source, RejectedFolder = rejected, DocumentStateId = "payroll" } });
        var content = RandomContent(8);
        File.WriteAllBytes(Path.Combine(source, "pay.bin"), content);

        harness.StartService();

        ServiceHarness.WaitFor(() => File.Exists(Path.Combine(rejected, "pay.bin")), "the file to be rejected");
        Thread.Sleep(2000);
        Assert.Empty(Directory.GetFiles(source));
        Assert.True(content.SequenceEqual(File.ReadAllBytes(Path.Combine(rejected, "pay.bin"))));
        Assert.Single(harness.SiteText.Split('\n'), line => line.Contains("POST /api/DocumentFile -> 400"));
    }

    [Fact]
    public void Restriction_ends_the_site_uploader_and_the_service_stops_by_itself()
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in");
        harness.StartSite(ServiceHarness.SiteConfiguration(isRestricted: true));
        harness.WriteSettings(new[] { new { SourceFolder = source, DocumentStateId = "invoices" } });
        File.WriteAllText(Path.Combine(source, "kept.txt"), "kept");

        harness.StartService();

        Assert.True(harness.Service.WaitForExit(30000), "the service should stop by itself");
        Assert.Equal(0, harness.Service.ExitCode);
        Assert.Contains("can only be revived by restarting the service", harness.Log);
        Assert.True(File.Exists(Path.Combine(source, "kept.txt")));
    }

    [Theory]
    [InlineData("backup", "Backup folders can't be used as source folders")]
    [InlineData("rejected", "Rejected folders can't be used as source folders")]
    [InlineData("duplicate", "The list of source folders contains duplicates")]
    [InlineData("relative", "must be rooted")]
    public void Bad_settings_keep_the_service_from_starting_and_are_logged(string fault, string expectedLog)
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in"), other = harness.Folder("other");
        var folders = fault switch
        {
            "backup" => new[] { new { SourceFolder = source, BackupFolder = source.ToUpperInvariant(), RejectedFolder = "" } },
            "rejected" => new[] { new { SourceFolder = source, BackupFolder = "", RejectedFolder = source + " " } },
            "duplicate" => new[] { new { SourceFolder = source, BackupFolder = "", RejectedFolder = "" }, new { SourceFolder = source, BackupFolder = other, RejectedFolder = "" } },
            _ => new[] { new { SourceFolder = source, BackupFolder = "relative/backup", RejectedFolder = "" } }
        };
        harness.WriteSettings(folders);

        harness.StartService();

        Assert.True(harness.Service.WaitForExit(30000));
        Assert.NotEqual(0, harness.Service.ExitCode);
        Assert.Contains("Exception occurred while starting", harness.Log);
        Assert.Contains(expectedLog, harness.Log);
    }

    [Fact]
    public void Old_xml_settings_are_converted_to_json_on_start()
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in");
        File.WriteAllText(ServiceHarness.XmlSettingsPath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <Settings>
    <Sites>
      <clear />
      <Site Name=""Old"" ClientId=""acme"" UserName=""legacy"" Password=""plain"">
        <UploadFolders>
          <clear />
          <Folder SourceFolder=""{source}"" BackupFolder=""relative"" UploadDestination=""ScanProcessor"" />
          <Folder SourceFolder=""{source}2"" UploadDestination=""DropBox"" />
        </UploadFolders>
      </Site>
    </Sites>
  </Settings>
</configuration>");

        // The relative backup folder stops the start after the conversion, so no site is contacted.
        harness.StartService();

        Assert.True(harness.Service.WaitForExit(30000));
        var site = (JObject)JObject.Parse(File.ReadAllText(ServiceHarness.JsonSettingsPath))["Sites"]![0]!;
        Assert.Equal("Old", (string)site["Name"]!);
        Assert.Equal("acme.jaldalin.com", (string)site["ClientId"]!);
        Assert.Null(site["Password"]);
        Assert.Equal(new[] { source, source + "2" }, site["UploadFolders"]!.Select(folder => (string)folder["SourceFolder"]!));
        Assert.Equal(new[] { LegacyUploadFolderTargetType.ScanProcessor, LegacyUploadFolderTargetType.DropBox },
            site["UploadFolders"]!.Select(folder => folder["DocumentStateHint"]!.ToObject<LegacyUploadFolderTargetType>()).ToArray());
    }

    [Fact]
    public void Unreachable_site_is_retried_until_it_answers()
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in");
        harness.WriteSettings(new[] { new { SourceFolder = source, DocumentStateId = "invoices" } });
        File.WriteAllText(Path.Combine(source, "late.txt"), "late");

        harness.StartService();
        ServiceHarness.WaitFor(() => harness.Log.Contains("failed unexpectedly and will retry"), "the failure to be logged");
        harness.StartSite();

        ServiceHarness.WaitFor(() => File.Exists(Path.Combine(harness.Received, "invoices", "late.txt")), "the revived uploader to upload", 40);
        Assert.False(harness.Service.HasExited);
    }

    [Fact]
    public void Wrong_secret_uploads_nothing_and_fails_at_each_revival()
    {
        using var harness = new ServiceHarness();
        string source = harness.Folder("in");
        harness.StartSite();
        harness.WriteSettings(new[] { new { SourceFolder = source, DocumentStateId = "invoices" } }, secret: "wrong");
        File.WriteAllText(Path.Combine(source, "kept.txt"), "kept");

        harness.StartService();

        ServiceHarness.WaitFor(() => harness.Log.Split('\n').Count(line => line.Contains("The remote configuration call failed")) >= 2, "two failed revivals", 40);
        Assert.Contains("The token or the secret is not valid", harness.Log);
        Assert.True(File.Exists(Path.Combine(source, "kept.txt")));
        Assert.False(Directory.Exists(Path.Combine(harness.Received, "invoices")));
    }

    private static byte[] RandomContent(int megabytes)
    {
        var content = new byte[megabytes * 1024 * 1024];
        new Random(megabytes).NextBytes(content);
        return content;
    }
}
