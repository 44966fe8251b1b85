/*
 * Describes one directory entry in configuration with a single path attribute, exposed read-only
 * through Path. The constructor builds the property collection that the configuration system reads
 * through Properties.
 */
using System.Configuration;

namespace Alvedor.InfoCenter.OnPremisesBackend.Configuration
{
    public class DirectoryWhiteListElement : ConfigurationElement
    {
        private readonly ConfigurationPropertyCollection _properties;

        /// <summary>
        /// Required and key, so an entry without path fails to load, and path is what identifies
        /// the entry within its collection.
        /// </summary>
        private readonly ConfigurationProperty _path = new ConfigurationProperty("path", typeof (string), null,
            ConfigurationPropertyOptions.IsRequired | ConfigurationPropertyOptions.IsKey);

        public DirectoryWhiteListElement()
        {
            _properties = new ConfigurationPropertyCollection
            {
                _path
            };
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return _properties; }
        }

        public string Path
        {
            get { return (string) this[_path]; }
        }
    }
}
