/*
 * Holds the directory entries of a configuration list, creating each one as a
 * DirectoryWhiteListElement and telling entries apart by their path attribute.
 */
using System.Configuration;

namespace Alvedor.InfoCenter.OnPremisesBackend.Configuration
{
    public class DirectoryWhiteListCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DirectoryWhiteListElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DirectoryWhiteListElement) element).Path;
        }
    }
}
