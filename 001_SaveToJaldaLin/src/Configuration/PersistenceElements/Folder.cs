/*
 * Describes one configured upload folder: its source, rejected and backup paths, the target
 * document state id, and a legacy state hint that defaults to None.
 */
using System.ComponentModel;

namespace SaveToJaldaLin.Configuration.PersistenceElements;

public class Folder
{
    [DefaultValue(LegacyUploadFolderTargetType.None)]
    public LegacyUploadFolderTargetType DocumentStateHint { get; set; }

    public string SourceFolder { get; set; } = string.Empty;
    public string RejectedFolder { get; set; } = string.Empty;
    public string BackupFolder { get; set; } = string.Empty;
    public string DocumentStateId { get; set; } = string.Empty;
}
