using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>Writes a zip file of the files of FileList (full path to the entry name in the zip).</summary>
    public class ZipWrapper
    {
        private readonly string m_ZipPath;

        public ZipWrapper(string zipPath)
        {
            m_ZipPath = zipPath;
        }

        public Dictionary<string, string> FileList { get; set; }

        public bool Eecute()
        {
            if (File.Exists(m_ZipPath))
                File.Delete(m_ZipPath);
            using (ZipArchive zip = ZipFile.Open(m_ZipPath, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, string> file in FileList)
                    zip.CreateEntryFromFile(file.Key, file.Value);
            }
            return true;
        }
    }
}
