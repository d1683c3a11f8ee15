/*
 * Describes a document state that an upload folder can target: its id, display name and feature
 * flags, each of them optional.
 */
using JaldaLin.Services.Contracts.DocumentStates;

namespace SaveToJaldaLin.Configuration.PersistenceElements;

public class UploadFolderTargetType
{
    public string? DocumentStateId { get; set; }
    public string? DocumentStateDisplayName { get; set; }
    public DocumentStateFeatureFlags[]? FeatureFlags { get; set; }
}
