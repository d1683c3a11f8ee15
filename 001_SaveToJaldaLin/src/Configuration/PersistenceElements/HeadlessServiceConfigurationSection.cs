/*
 * Configuration section whose one required default collection, Sites, holds site elements written
 * as Site entries, with clear and remove tags.
 */
using System;
using System.Configuration;

namespace SaveToJaldaLin.Configuration.PersistenceElements
{
    public class HeadlessServiceConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Runs once per application domain before first use; the handler returns null, so it
        /// supplies no assembly for any failed load.
        /// </summary>
        static HeadlessServiceConfigurationSection()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                return null;
            };
        }

        [ConfigurationProperty("Sites", IsDefaultCollection = true, IsRequired = true)]
        [ConfigurationCollection(typeof(SiteConfigurationElementCollection),
            AddItemName = "Site",
            ClearItemsName = "clear",
            RemoveItemName = "remove")]
        public SiteConfigurationElementCollection Sites
        {
            get => (SiteConfigurationElementCollection)base["Sites"];
            set => base["Sites"] = value;
        }
    }
}
