using System.IO;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// Base of the wrappers of CALLEDOR's XML resource files: loading; a wrapper may bind a watch on its file
    /// (ProductProfileXmlWrapper does, to be read again on a change). The string table and the ID mapping are read
    /// once per process.
    /// </summary>
    public abstract class XmlWrapper
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(XmlWrapper));

        private FileWatcherClass m_watcher;

        /// <summary>The loaded file, for the wrappers that read it as a document.</summary>
        protected XmlDocument m_doc;

        public virtual bool LoadFromFile(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);
            m_doc = doc;
            return true;
        }

        public virtual void ClearResource()
        {
            ClearEventResource();
        }

        /// <summary>Calls the handler when the file changes, until ClearEventResource.</summary>
        protected void BindFileChangeEvent(string path, FileWatcherClass.FileChange handler)
        {
            ClearEventResource();
            m_watcher = new FileWatcherClass(Path.GetFullPath(path), handler);
        }

        protected void ClearEventResource()
        {
            if (m_watcher != null)
            {
                m_watcher.Dispose();
                m_watcher = null;
            }
        }
    }
}
