/*
 * Copies the source, backup and rejected folder paths, plus the document state id and hint, from
 * one persisted Folder entry into read-only properties that are set once in the constructor; a
 * null folder is rejected.
 */
using JaldaLin.Validations;
using SaveToJaldaLin.Configuration.PersistenceElements;
using SaveToJaldaLin.Uploader.Configuration;

namespace SaveToJaldaLin.Headless.Service.Configuration
{
  public class DocumentSiteSourceConfiguration : IDocumentSiteSourceConfiguration
  {
    public string SourceFolder { get; }
    public string RejectedFolder { get; }
    public string BackupFolder { get; }
    public string DocumentStateId { get; }
    public LegacyUploadFolderTargetType DocumentStateHint { get; }

    public DocumentSiteSourceConfiguration(Folder uploadFolder)
    {
      Requires.NotNull(uploadFolder, nameof(uploadFolder));

      SourceFolder = uploadFolder.SourceFolder;
      BackupFolder = uploadFolder.BackupFolder;
      RejectedFolder = uploadFolder.RejectedFolder;
      DocumentStateId = uploadFolder.DocumentStateId;
      DocumentStateHint = uploadFolder.DocumentStateHint;
    }
  }
}
