/*
 * Wraps a FileSystemWatcher that calls a handler when one file's last-write time changes, until it
 * is disposed.
 */
using System;
using System.IO;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// Watches one file and tells its handler when it is written.
    /// </summary>
    public class FileWatcherClass : IDisposable
    {
        public delegate void FileChange(object sender, FileSystemEventArgs e);

        private FileSystemWatcher m_watcher;

        public FileWatcherClass(string path, FileChange handler)
        {
            // The watcher is set on the file's folder with the file name as its filter, so other
            // files in the folder raise nothing.
            m_watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            m_watcher.NotifyFilter = NotifyFilters.LastWrite;
            m_watcher.Changed += new FileSystemEventHandler(handler);
            // Events start at once, and the handler runs on a thread pool thread rather than the
            // caller's.
            m_watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            m_watcher.Dispose();
        }
    }
}
