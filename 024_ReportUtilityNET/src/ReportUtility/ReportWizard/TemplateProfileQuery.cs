/*
 * Loads the report template profile XML through XmlQuery and answers lookups on it: listing
 * template group IDs, finding a group's title, building a ParamItem from a group's P entries, and
 * mapping a value back to its group. The constructors resolve the resource directory from the
 * install path and language, then load the profile file or throw if it is missing. Each lookup
 * builds an XPath by text replacement and gathers its result in a delegate that it passes the
 * query's selection to, or hands to XmlQuery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using AlmeZo.CALLEDOR.Utilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// TemplateProfileQuery
    /// </summary>
    public class TemplateProfileQuery
    {
        /// <summary>
        /// Set only when the profile file loads; otherwise the constructor throws, so a built
        /// object always has a query.
        /// </summary>
        private XmlQuery query;
        /// <summary>
        /// Ends in '/' and is prefixed directly to file names. For example, install path "C:/App/"
        /// and language "en" give "C:/App/Resource/en/".
        /// </summary>
        private string strRptTempDir;
        private string strCMDir;

        public TemplateProfileQuery()
        {
            GetStortedFolder();
            string strProfilePath = strRptTempDir + "ReportTemplateProfile.xml";
            try
            {
                if (File.Exists(strProfilePath))
                {
                    query = new XmlQuery(strProfilePath);
                }
                else
                {
                    // Thrown inside the try, so it is caught and rewrapped below. Callers receive
                    // a plain Exception whose InnerException is this
                    // TemplateProfileQueryException.
                    throw new TemplateProfileQueryException("Cannot find the ReportTemplateProfile at <" + strProfilePath + ">");
                }
            }
            catch (Exception e)
            {
                throw new Exception("Fail to read ReportTemplateProfile at <" + strProfilePath + ">.", e);
            }
        }

        /// <summary>
        /// GetStortedFolder still runs to set strCMDir, then dirpath replaces the resource
        /// directory. dirpath and profilepath are joined by plain concatenation, so dirpath needs a
        /// trailing separator.
        /// </summary>
        public TemplateProfileQuery(string dirpath, string profilepath)
        {
            GetStortedFolder();
            strRptTempDir = dirpath;
            string strProfilePath = strRptTempDir + profilepath;
            try
            {
                if (File.Exists(strProfilePath))
                {
                    query = new XmlQuery(strProfilePath);
                }
                else
                {
                    throw new TemplateProfileQueryException("Cannot find the ReportTemplateProfile at <" + strProfilePath + ">");
                }
            }
            catch (Exception e)
            {
                throw new Exception("Fail to read ReportTemplateProfile at <" + strProfilePath + ">.", e);
            }
        }


        private void GetStortedFolder()
        {
            strCMDir = ReportUtility.GetInstallPath();
            string strlang = ReportUtility.GetInstallLanguage();
            // The format has no separator after {0}, so the install path must already end with
            // one.
            strRptTempDir = string.Format("{0}Resource/{1}/", strCMDir, strlang);
        }

        /// <summary>
        /// Collects the Type attribute of each Group under the XML_REPORT_PROFILE message, keeping
        /// first-seen order and skipping repeats.
        /// </summary>
        public List<string> GetAllIDs()
        {
            string strvalue = "Document/MSG[@Type='XML_REPORT_PROFILE']/Group";

            List<string> idlist = new List<string>();
            XmlQuery.EvalNodeIterator products = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator nav = nodeIt.Current;
                            string tempid = nav.GetAttribute("Type", "");
                            if (!idlist.Contains(tempid))
                            {
                                idlist.Add(tempid);
                            }
                        }
                    }
                });

            products(query.Select(strvalue));
            return idlist;
        }

        public string GetTitleByID(string input)
        {
            // input is pasted into single quotes in the XPath, so it must not contain a single
            // quote. title stays empty when no value is found.
            string strvalue = "Document/MSG[@Type='XML_REPORT_PROFILE']/Group[@Type='?type']/P[@Name='ID_REPORT_TITLE']/@Value";
            strvalue = strvalue.Replace("?type", input);

            string title = string.Empty;
            XmlQuery.EvalString value = new XmlQuery.EvalString(
                delegate(string strvaluetmp)
                {
                    title = strvaluetmp;
                });

            query.Select(strvalue, value);

            return title;
        }

        /// <summary>
        /// GroupValue and GroupKey are shared by the group-period and top-N entries, so when a
        /// group has both, the later P overwrites the earlier. For ID "X", the keys matched are
        /// "X_GROUP_PERIOD", "X_TOP_N", "X_IP_FROM" and "X_IP_END". ID is set only when the
        /// iterator is non-null.
        /// </summary>
        public ParamItem GetParamItemByID(string input)
        {
            string strvalue = "Document/MSG[@Type='XML_REPORT_PROFILE']/Group[@Type='?type']/P";
            strvalue = strvalue.Replace("?type", input);

            ParamItem item = new ParamItem();

            XmlQuery.EvalNodeIterator products = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        item.ID = input;
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator nav = nodeIt.Current;
                            string keytmp = nav.GetAttribute("Name", "");
                            if (keytmp == "ID_REPORT_TITLE")
                            {
                                item.Title = nav.GetAttribute("Value", "");
                            }
                            else if (keytmp == "ID_TEMPLATE_NAME")
                            {
                                item.Filepath = strRptTempDir + nav.GetAttribute("Value", "");
                            }
                            else if (keytmp == (input + "_GROUP_PERIOD"))
                            {
                                item.HasGroup = true;
                                item.GroupValue = nav.GetAttribute("Value", "");
                                item.GroupKey = input + "_GROUP_PERIOD";
                            }
                            else if (keytmp == (input + "_TOP_N"))
                            {
                                item.HasTopN = true;
                                item.GroupValue = nav.GetAttribute("Value", "");
                                item.GroupKey = input + "_TOP_N";
                            }
                            else if (keytmp == (input + "_IP_FROM"))
                            {
                                item.HasIP = true;
                                item.IPFrom = nav.GetAttribute("Value", "");
                            }
                            else if (keytmp == (input + "_IP_END"))
                            {
                                item.HasIP = true;
                                item.IPEnd = nav.GetAttribute("Value", "");
                            }
                        }
                    }
                });

            products(query.Select(strvalue));
            return item;
        }

        public string GetIDByTitle(string input)
        {
            // Matches a P with this Value under any MSG and Group, then steps to its parent Group
            // to read Type. With several matches the last one's group is returned, and empty if
            // none. The value sits inside double quotes, so it must not contain one.
            string strvalue = "Document/MSG/Group/P[@Value=\"?value\"]";
            strvalue = strvalue.Replace("?value", input);
            string id = string.Empty;

            XmlQuery.EvalNodeIterator products = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator nav = nodeIt.Current;
                            nav.MoveToParent();
                            id = nav.GetAttribute("Type", "");
                        }
                    }
                });
            products(query.Select(strvalue));
            return id;
        }

        /// <summary>
        /// Group period wins over top-N when a group has both. For example, "X" with only X_TOP_N
        /// gives "X_TOP_N", and with neither it gives an empty string.
        /// </summary>
        public string GetSubIDbyID(string input)
        {
            if (HasGroupID(input))
            {
                return input + "_GROUP_PERIOD";
            }
            if (HasTopID(input))
            {
                return input + "_TOP_N";
            }
            return string.Empty;
        }

        /// <summary>
        /// True as soon as one P named input plus "_GROUP_PERIOD" exists in that group, so a single
        /// MoveNext is enough.
        /// </summary>
        public bool HasGroupID(string input)
        {
            string strvalue = "Document/MSG[@Type='XML_REPORT_PROFILE']/Group[@Type='?type']/P[@Name='?groupid']";
            strvalue = strvalue.Replace("?type", input);
            strvalue = strvalue.Replace("?groupid", (input + "_GROUP_PERIOD"));
            bool result = false;
            XmlQuery.EvalNodeIterator products = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null && nodeIt.MoveNext())
                    {
                        result = true;
                    }
                });
            products(query.Select(strvalue));
            return result;
        }

        /// <summary>
        /// Same test as HasGroupID, for the input plus "_TOP_N" entry.
        /// </summary>
        public bool HasTopID(string input)
        {
            string strvalue = "Document/MSG[@Type='XML_REPORT_PROFILE']/Group[@Type='?type']/P[@Name='?topid']";
            strvalue = strvalue.Replace("?type", input);
            strvalue = strvalue.Replace("?topid", (input + "_TOP_N"));
            bool result = false;
            XmlQuery.EvalNodeIterator products = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null && nodeIt.MoveNext())
                    {
                        result = true;
                    }
                });
            products(query.Select(strvalue));
            return result;
        }
    }
}
