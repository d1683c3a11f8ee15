/*
 * One site's connection settings and upload folders, as persisted in JSON.
 */
using Newtonsoft.Json;

namespace SaveToJaldaLin.Configuration.PersistenceElements;

public class Site
{
    public string Name { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Serialized under the JSON name "Secret".
    /// </summary>
    [JsonProperty(PropertyName = "Secret")]
    public string EncryptedSecret { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonUtilities.SingleValueArrayConverter<Folder>))]
    public List<Folder>? UploadFolders { get; set; } = new List<Folder>();
}
