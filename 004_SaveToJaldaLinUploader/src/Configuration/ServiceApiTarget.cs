/*
 * Defines the named service API targets as enum values.
 */
namespace SaveToJaldaLin.Uploader.Configuration
{
    public enum ServiceApiTarget
    {
        /// <summary>
        /// Being first, this is the default value, zero.
        /// </summary>
        Unknown,
        UserUploadQueue,
        BatchProcessor,
        ScanProcessor,
        DropBox,
    }
}
