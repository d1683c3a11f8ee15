/*
 * Checks two routes into the settings model. One reads JSON whose site and folder lists may be
 * written as a single object, an array or null. The other converts an old XML configuration file
 * into the JSON form: the test writes the XML into a fresh temporary folder, runs the converter,
 * checks both the returned settings and the JSON text written to disk, and removes the folder
 * afterwards.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaveToJaldaLin.Configuration;
using SaveToJaldaLin.Configuration.PersistenceElements;
using Xunit;

namespace SaveToJaldaLin.Tests;

public class SettingsFileTests
{
    [Fact]
    public void Sites_and_folders_are_read_from_a_single_object_an_array_or_null()
    {
        // Sites and UploadFolders are single objects here, not arrays, yet the assertions expect
        // each to come back as a one-element list.
        var single = JsonConvert.DeserializeObject<Settings>(@"{ ""Sites"": { ""Name"": ""One"", ""UploadFolders"": { ""SourceFolder"": ""/in"" } } }")!;
        var many = JsonConvert.DeserializeObject<Settings>(@"{ ""Sites"": [ { ""Name"": ""A"", ""UploadFolders"": null }, { ""Name"": ""B"" } ] }")!;

        Assert.Equal("One", Assert.Single(single.Sites!).Name);
        Assert.Equal("/in", Assert.Single(single.Sites![0].UploadFolders!).SourceFolder);
        Assert.Equal(new[] { "A", "B" }, many.Sites!.Select(site => site.Name));
        // An explicit null folder list stays null rather than becoming an empty list.
        Assert.Null(many.Sites![0].UploadFolders);
    }

    [Fact]
    public void Old_xml_settings_convert_sites_and_folders_and_drop_the_password()
    {
        // A GUID suffix gives each run its own folder, so repeated or parallel runs never share
        // files.
        var folder = Path.Combine(Path.GetTempPath(), "stjl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var xmlPath = Path.Combine(folder, "old.config");
            var jsonPath = Path.Combine(folder, "new.json");
            File.WriteAllText(xmlPath, @"<configuration><Settings><Sites><clear />
  <Site Name=""First"" ClientId=""one"" UserName=""u1"" Password=""p1""><UploadFolders><clear />
    <Folder SourceFolder=""/a"" RejectedFolder=""/a-rejected"" BackupFolder=""/a-backup"" UploadDestination=""BatchProcessor"" />
    <Folder SourceFolder=""/b"" UploadDestination=""UploadQueue"" /></UploadFolders></Site>
  <Site Name=""Second"" ClientId=""two"" UserName=""u2"" Password=""p2""><UploadFolders /></Site>
</Sites></Settings></configuration>");

            // The converter both returns the settings and writes them to jsonPath, which is read
            // back below.
            var settings = JsonUtilities.ConvertXmlConfigToJsonConfig(xmlPath, jsonPath);

            // Bare client ids from the XML are expected back expanded into full host names.
            Assert.Equal(new[] { "one.jaldalin.com", "two.jaldalin.com" }, settings.Sites!.Select(site => site.ClientId));
            Assert.Equal(new[] { "", "" }, settings.Sites!.Select(site => site.Token));
            var firstFolders = settings.Sites![0].UploadFolders!;
            Assert.Equal(new[] { "/a", "/b" }, firstFolders.Select(uploadFolder => uploadFolder.SourceFolder));
            Assert.Equal(new[] { LegacyUploadFolderTargetType.BatchProcessor, LegacyUploadFolderTargetType.UploadQueue }, firstFolders.Select(uploadFolder => uploadFolder.DocumentStateHint).ToArray());
            Assert.Equal("/a-rejected", firstFolders[0].RejectedFolder);
            Assert.Equal("/a-backup", firstFolders[0].BackupFolder);

            var written = JObject.Parse(File.ReadAllText(jsonPath));
            // Searching the whole serialized text catches a password written under any key, not
            // only at site level.
            Assert.DoesNotContain("Password", written.ToString());
            Assert.Equal("First", (string)written["Sites"]![0]!["Name"]!);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
