/*
 * Holds upload folder entries keyed by their source folder path, each also naming optional
 * rejected and backup folders and a required upload destination. The collection creates these
 * elements when reading configuration, and its Add, RemoveByKey and Clear wrap the base
 * collection's own methods.
 */
using System.Configuration;
using System.Linq;

namespace SaveToJaldaLin.Configuration.PersistenceElements
{
    public class UploadFolderConfigurationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new UploadFolderConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Because the key is SourceFolder, RemoveByKey expects that same path string.
            return ((UploadFolderConfigurationElement)element).SourceFolder;
        }

        public UploadFolderConfigurationElement [] GetAll()
        {
            // Returns a new array snapshot; elements added later are not reflected in it.
            return this.OfType<UploadFolderConfigurationElement>().ToArray();
        }

        public void RemoveByKey(string path)
        {
            this.BaseRemove(path);
        }

        public void Add(UploadFolderConfigurationElement newUploadFolderConfiguration)
        {
            this.BaseAdd(newUploadFolderConfiguration);
        }

        public void Clear()
        {
            this.BaseClear();
        }
    }

    public class UploadFolderConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// Marked as the key, matching GetElementKey in the collection above.
        /// </summary>
        [ConfigurationProperty("SourceFolder", IsRequired = true, IsKey = true)]
        public string SourceFolder
        {
            get { return (string)this["SourceFolder"]; }
            set { this["SourceFolder"] = value; }
        }

        [ConfigurationProperty("RejectedFolder", IsRequired = false)]
        public string RejectedFolder
        {
            get { return (string)this["RejectedFolder"]; }
            set { this["RejectedFolder"] = value; }
        }

        [ConfigurationProperty("BackupFolder", IsRequired = false)]
        public string BackupFolder
        {
            get { return (string)this["BackupFolder"]; }
            set { this["BackupFolder"] = value; }
        }

        [ConfigurationProperty("UploadDestination", IsRequired = true)]
        public UploadFolderTargetType UploadDestination
        {
            // The configuration system converts the attribute text to this enum type, so the cast
            // here unboxes an already typed value.
            get { return (UploadFolderTargetType)this["UploadDestination"]; }
            set { this["UploadDestination"] = value; }
        }
    }
}
