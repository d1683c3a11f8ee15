/*
 * Legacy folder targets. Undefined shares None's value 0, and Storage is pinned to 5, so the
 * members after it take 6 through 9.
 */
namespace SaveToJaldaLin.Configuration.PersistenceElements;

public enum LegacyUploadFolderTargetType
{
	None,
	BatchProcessor,
	ScanProcessor,
	UploadQueue,
	DropBox,
	Undefined = None,
	Storage = 5,
	Archive,
	Deliver,
	DeprecatedOriginal,
	DeprecatedSecondary
}
