// Stand-in for the maker's JaldaLin service contracts (not available here): the data the document site exchanges.
namespace JaldaLin.Services.Contracts.Configuration
{
    public class ClientConfigurationUserMessageDto
    {
        public string Message { get; set; }
    }

    public class ClientConfigurationDto
    {
        public bool IsRestricted { get; set; }
        public ClientConfigurationUserMessageDto[] UserMessages { get; set; }
    }

    public class SaveToJaldaLinClientConfigurationDto : ClientConfigurationDto
    {
        public int MaximumConcurrentUploads { get; set; }
        public int ConfigurationRefreshIntervalMilliseconds { get; set; }
    }

    public class HeadlessSaveToJaldaLinClientConfigurationDto : SaveToJaldaLinClientConfigurationDto
    {
    }
}

namespace JaldaLin.Services.Contracts.Security
{
    [Flags]
    public enum DocumentAccessRightFlags
    {
        None = 0,
        StoreDocumentFull = 1
    }
}

namespace JaldaLin.Services.Contracts.DocumentStates
{
    using JaldaLin.Services.Contracts.Security;

    public enum DocumentStateFeatureFlags
    {
        None,
        ShowInArchiveBrowsing,
        ShowInAlternativeFolderBrowsing
    }

    public class DocumentStateDto
    {
        public string DocumentStateId { get; set; }
        public string Name { get; set; }
        public DocumentStateFeatureFlags[] Features { get; set; }
    }

    public class DocumentStateSearchDto
    {
        public DocumentAccessRightFlags AccessRights { get; set; }
    }
}

namespace JaldaLin.Services.Contracts.Documents
{
    public class DocumentFileDto
    {
        public string DocumentStateId { get; set; }
    }
}
