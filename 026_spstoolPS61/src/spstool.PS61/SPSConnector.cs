/*
 * Fetches component XML from each configured host over HTTP and feeds it to one CompInfoProcessor.
 * The database is written only after every host has been tried. Servers must be set before Sync.
 */
using System;
using System.Net;
using System.IO;

namespace AlmeZo.CALLEDOR.SPSTool
{
    internal class SPSConnector
    {
        string[] servers_;

        public SPSConnector()
        {
        }

        public string[] Servers
        {
            set
            {
                this.servers_ = value;
            }
        }

        public void Sync()
        {
            CompInfoProcessor processor = new CompInfoProcessor();

            foreach (string host in this.servers_)
            {
                string xmlStream = TalkToSPS(host);
                // Empty means the request failed or the status was not OK; that host is skipped
                // and the others still run.
                if (xmlStream != string.Empty)
                {
                    processor.Append(host, xmlStream);
                }
            }

            processor.UpdateToDatabase();
        }

        private static string TalkToSPS(string serverHost)
        {
            string xmlStream = string.Empty;

            try
            {
                HttpWebRequest req = (HttpWebRequest) WebRequest.Create(string.Format("{0}/tmcss/?CompInfo=0", serverHost));

                HttpWebResponse resp = (HttpWebResponse) req.GetResponse();

                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Stream respStream = resp.GetResponseStream();
                    StreamReader respStreamReader = new StreamReader(respStream);
                    xmlStream = respStreamReader.ReadToEnd();
                }
            }
            catch(Exception e)
            {
                Logger.Instance.Error(string.Format("Failed to talk to ({0}).", serverHost), e);
            }

            return xmlStream;
        }
    }
}
