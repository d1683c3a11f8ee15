/*
 * Holds site elements keyed by Name, so removal takes a site name; new elements parsed from
 * configuration are created as site elements.
 */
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
            return ((SiteConfigurationElement)element).Name;
        }

        /// <summary>
        /// Copies the current elements into a new array, so later adds or removes do not change
        /// what was returned.
        /// </summary>
        public SiteConfigurationElement[] GetAll()
        {
            return this.OfType<SiteConfigurationElement>().ToArray();
        }

        public void Add(SiteConfigurationElement newSiteConfiguration)
        {
            this.BaseAdd(newSiteConfiguration);
        }

        public void RemoveByKey(string siteName)
        {
            this.BaseRemove(siteName);
        }

        public void Clear()
        {
            this.BaseClear();
        }
    }
}
