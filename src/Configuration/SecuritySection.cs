/*
 * Reads a configuration section holding a required sharedSecret string and an optional
 * directoryWhiteList collection of directory entries. Both are declared as static configuration
 * properties and handed to the configuration system through Properties.
 */
using System.Configuration;

namespace Alvedor.InfoCenter.OnPremisesBackend.Configuration
{
    public class SecuritySection : ConfigurationSection
    {
        protected override ConfigurationPropertyCollection Properties
        {
            get { return _properties; }
        }

        private static readonly ConfigurationProperty _sharedSecret = new ConfigurationProperty("sharedSecret",
            typeof (string), null, ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty _directoryWhiteList =
            new ConfigurationProperty("directoryWhiteList", typeof (DirectoryWhiteListCollection), null);

        /// <summary>
        /// Must stay below the two fields it lists, because static initializers run in text order
        /// and moving it up would fill it with nulls.
        /// </summary>
        private static readonly ConfigurationPropertyCollection _properties = new ConfigurationPropertyCollection
        {
            _sharedSecret,
            _directoryWhiteList
        };

        public string SharedSecret
        {
            get { return (string) this[_sharedSecret]; }
        }

        public DirectoryWhiteListCollection DirectoryWhiteList
        {
            get { return (DirectoryWhiteListCollection) this[_directoryWhiteList]; }
        }
    }
}
