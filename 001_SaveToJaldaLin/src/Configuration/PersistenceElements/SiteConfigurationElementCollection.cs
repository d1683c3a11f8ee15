using System.Configuration;
using System.Linq;

namespace SaveToJaldaLin.Configuration.PersistenceElements
{
    public class SiteConfigurationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new SiteConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Sites are keyed by Name, so two sites cannot share a name.
            return ((SiteConfigurationElement)element).Name;
        }

        public SiteConfigurationElement[] GetAll()
        {
            return this.OfType<SiteConfigurationElement>().ToArray();
        }

        public void Add(SiteConfigurationElement newSiteConfiguration)
        {
            this.BaseAdd(newSiteConfiguration);
        }

        /// <summary>
        /// The argument is matched against the site Name key, whatever the parameter is called.
        /// </summary>
        public void RemoveByKey(string clientId)
        {
            this.BaseRemove(clientId);
        }

        public void Clear()
        {
            this.BaseClear();
        }
    }
}
