/*
 * Parses component XML returned per host into CompInfo records, groups them by host in memory, and
 * later writes each collected record to the database. Records for a host accumulate across Append
 * calls. UpdateToDatabase is meant to follow all Append calls, and it hands records to DBWrapper
 * one at a time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.SPSTool
{
    /// <summary>
    /// One component row as read from a Comp element; all three values stay as raw strings,
    /// including the update time.
    /// </summary>
    internal struct CompInfo
    {
        public string Name;
        public string Version;
        public string LastUpdateTime;

        public void DumpInfo()
        {
            Logger.Instance.InfoFormat("Name({0}), Version({1}), LUT({2})", this.Name, this.Version, this.LastUpdateTime);
        }
    }

    internal class CompInfoProcessor
    {
        /// <summary>
        /// Maps each host to its components in parse order; a host gets an entry only once at least
        /// one Comp is read for it.
        /// </summary>
        private Dictionary<string, List<CompInfo>> comps_ = new Dictionary<string, List<CompInfo>>();
        public CompInfoProcessor()
        {
        }

        public void Append(string host, string xmlStream)
        {
            try
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                XPathDocument xmlDocument = new XPathDocument(XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xmlStream)), readerSettings));
                XPathNavigator xmlNavigator = xmlDocument.CreateNavigator();
                // If a Comp lacks one of the three child texts, SelectSingleNode returns null and
                // the Value access throws; the catch then ends this host's parse, and Comps
                // already added are kept.
                XPathNodeIterator iter = xmlNavigator.Select("CompInfo/Comp");
                while (iter.MoveNext())
                {
                    CompInfo comp = new CompInfo();
                    comp.Name = iter.Current.SelectSingleNode("Name/text()").Value;
                    comp.Version = iter.Current.SelectSingleNode("Version/text()").Value;
                    comp.LastUpdateTime = iter.Current.SelectSingleNode("LastUpdateTime/text()").Value;
                    comp.DumpInfo();

                    if (!this.comps_.ContainsKey(host))
                    {
                        this.comps_.Add(host, new List<CompInfo>());
                    }
                    this.comps_[host].Add(comp);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to parse server stream.", e);
            }
        }

        public void UpdateToDatabase()
        {
            foreach (KeyValuePair<string, List<CompInfo>> val in this.comps_)
            {
                foreach (CompInfo comp in val.Value)
                {
                    DBWrapper.UpdateToDatabase(val.Key, comp);
                }
            }
        }
    } // CompInfoProcessor
}
