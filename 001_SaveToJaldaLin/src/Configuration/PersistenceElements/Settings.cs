/*
 * Root of the persisted settings: a list of sites, plus a settings file path that is kept out of
 * the JSON.
 */
using Newtonsoft.Json;

using static SaveToJaldaLin.Configuration.JsonUtilities;

namespace SaveToJaldaLin.Configuration.PersistenceElements;

public class Settings
{
    [JsonConverter(typeof(SingleValueArrayConverter<Site>))]
    public List<Site>? Sites { get; set; }

    [JsonIgnore]
    public string SettingsFilePath = string.Empty;
}
