/*
 * Reads the user list XML into a dictionary of UserInfoItem keyed by Id; LoadXml must run before
 * GetAllUserInfo.
 */
using System.Collections.Generic;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// The user list that the command processor answers: &lt;UserInfo&gt;&lt;User Id=".." Mail=".."/&gt;...
    /// </summary>
    public class UserInfoXmlWrapper : XmlWrapper
    {
        public void LoadXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parsed text cannot pull in external resources.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // The loaded document is replaced only after a parse succeeds.
            m_doc = doc;
        }

        /// <summary>The users by Id.</summary>
        public Dictionary<string, UserInfoItem> GetAllUserInfo()
        {
            Dictionary<string, UserInfoItem> users = new Dictionary<string, UserInfoItem>();
            foreach (XmlElement user in m_doc.SelectNodes("/UserInfo/User"))
            {
                UserInfoItem item = new UserInfoItem();
                item.Id = user.GetAttribute("Id");
                item.Mail = user.GetAttribute("Mail");
                // Assigning through the indexer means a repeated Id keeps the last User, and a
                // User without an Id is stored under the empty key.
                users[item.Id] = item;
            }
            return users;
        }
    }
}
