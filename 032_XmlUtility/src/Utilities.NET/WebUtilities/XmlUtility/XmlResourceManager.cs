using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// The XML resources of the console, loaded once per file (and code page) and shared.
    /// A resource that cannot be loaded is logged and given as null.
    /// </summary>
    public static class XmlResourceManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(XmlResourceManager));
        private static readonly Dictionary<string, XmlWrapper> s_resources = new Dictionary<string, XmlWrapper>(StringComparer.OrdinalIgnoreCase);

        public static XmlWrapper GetStringTableResource(string path, string codePage)
        {
            return GetResource(path + "|" + codePage, path, () => new StringTableXmlWrapper(codePage));
        }

        public static XmlWrapper GetIDMappingResource(string path)
        {
            return GetResource(path, path, () => new IDMappingWrapper());
        }

        /// <summary>The product profile of the file; read again when the file changes.</summary>
        public static XmlWrapper GetProductProfileResource(string path)
        {
            return GetResource(path, path, () => new ProductProfileXmlWrapper());
        }

        /// <summary>Reads again the resources loaded from that file.</summary>
        public static void ReloadProductProfile(string path)
        {
            lock (s_resources)
            {
                foreach (KeyValuePair<string, XmlWrapper> resource in new List<KeyValuePair<string, XmlWrapper>>(s_resources))
                    if (resource.Key == path || resource.Key.StartsWith(path + "|"))
                        resource.Value.LoadFromFile(path);
            }
        }

        private static XmlWrapper GetResource(string key, string path, Func<XmlWrapper> create)
        {
            lock (s_resources)
            {
                XmlWrapper wrapper;
                if (!s_resources.TryGetValue(key, out wrapper))
                {
                    wrapper = create();
                    try
                    {
                        wrapper.LoadFromFile(path);
                    }
                    catch (Exception e)
                    {
                        log.Error("Cannot load " + path, e);
                        return null;
                    }
                    s_resources[key] = wrapper;
                }
                return wrapper;
            }
        }
    }
}
