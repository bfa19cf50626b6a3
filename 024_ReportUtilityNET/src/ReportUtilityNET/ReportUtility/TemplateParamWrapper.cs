/*
 * Builds and parses the XML parameter document for report templates. TemplateParamWrapper keeps a
 * dictionary of ParamItem objects, one per selected sub-report, plus report-wide settings. Items
 * are filled either by SetSelectedItem, which looks up CM30 IDs through TemplateProfileQuery, or
 * by SetTemplateParam, which parses an earlier document back into items and fields.
 * GetTemplateParam writes one Group per item, using that item's InnerXml, followed by report-wide
 * P elements. IP addresses are written with each octet zero-padded to three digits and are
 * stripped of that padding when read back.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{

    /// <summary>
    /// Holds one sub-report's settings. InnerXml renders them as the P elements inside that
    /// sub-report's Group.
    /// </summary>
    public class ParamItem
    {
        public string ID;

        public string Title;

        public bool HasGroup;

        public bool HasTopN;

        /// <summary>
        /// Set by ReadGroup to the ID plus "_TOP_N" or "_GROUP_PERIOD". SetGroupValue strips these
        /// suffixes to find the item again.
        /// </summary>
        public string GroupKey;

        public string GroupValue;

        public bool HasIP;

        public string IPFrom;

        public string IPEnd;

        public string Filepath;

        public ParamItem()
        { }
        
        private string ReformatIP(string input)
        {
            string[] _ipslice = input.Split(new char[] { '.' });

            string _output = string.Empty;

            for(int i = 0; i<_ipslice.Length; i++)
            {
                int _padnumber = 3 - _ipslice[i].Length;

                for (int j = 0; j < _padnumber; j++ )
                { _output = _output + "0"; }

                _output = _output + _ipslice[i] + ".";
            }

            _output = _output.TrimEnd(new char[] { '.' });

            return _output;
        }
        
        /// <summary>
        /// Applies the same padding as ReformatIP. InnerXml calls this method, so written octets
        /// are padded to three digits.
        /// </summary>
        private string ReviseIP(string input)
        {
            string[] _ipslice = input.Split(new char[] { '.' });

            string _output = string.Empty;

            for (int i = 0; i < _ipslice.Length; i++)
            {
                int _padnumber = 3 - _ipslice[i].Length;

                for (int j = 0; j < _padnumber; j++)
                { _output = _output + "0"; }

                _output = _output + _ipslice[i] + ".";
            }

            _output = _output.TrimEnd(new char[] { '.' });

            return _output;
        }

        /// <summary>
        /// Emits P elements in a fixed order: the optional group, top-N and IP entries, then
        /// NextPage fixed at 1, the file path and the sub-report title. Each value goes through
        /// SecurityElement.Escape, which turns quotes, ampersands and angle brackets into entities
        /// so they cannot end the attribute.
        /// </summary>
        public string InnerXml
        {
            get
            {
                StringBuilder _sb = new StringBuilder();

                if (this.HasGroup)
                {
                    _sb.Append("<P Name=\"ID_Group\" Value=\"" + SecurityElement.Escape(GroupValue) + "\"></P>");
                }

                if (this.HasTopN)
                {
                    // The top-N value comes from GroupValue, the same field the group entry uses,
                    // because ReadGroup stores either one there.
                    _sb.Append("<P Name=\"ID_TOP_N\" Value=\"" + SecurityElement.Escape(GroupValue) + "\"></P>");
                }

                if (this.HasIP)
                {
                    // IPEnd is written before IPFrom. ReadGroup matches elements by Name, so this
                    // order does not matter when the document is read back.
                    _sb.Append("<P Name=\"IPEnd\" Value=\"" + SecurityElement.Escape(ReviseIP(this.IPEnd)) + "\"></P>");
                    _sb.Append("<P Name=\"IPFrom\" Value=\"" + SecurityElement.Escape(ReviseIP(this.IPFrom)) + "\"></P>");
                }

                _sb.Append("<P Name=\"NextPage\" Value=\"1\"></P>");

                _sb.Append("<P Name=\"RPTFilePathName\" Value=\"" + SecurityElement.Escape(this.Filepath) + "\"></P>");
                
                _sb.Append("<P Name=\"SubReportTitle\" Value=\"" + SecurityElement.Escape(this.Title) + "\"></P>");

                return _sb.ToString();
            }
        }
    }

    public class TemplateParamWrapper
    {
        /// <summary>
        /// Keyed by item ID. Dictionary.Add rejects duplicate keys, so adding the same ID twice
        /// throws ArgumentException.
        /// </summary>
        private Dictionary<string, ParamItem> items;

        /// <summary>
        /// Stays null after the parameterless constructor and is then fetched from
        /// ReportUtility.GetTemplateProfileQuery on first use.
        /// </summary>
        private TemplateProfileQuery query;

        public string DataTo;
        public string DestinationType;
        public string ExportFormatType;
        public string Description;
        private string template_ID;
        public string Title;
        public string IsUsingCalendarDay;
        public string IssueUser;
        private string rptFilePathName;
        public string TemplateName;
        private string strExportPath;
        private string strFilePath;
        private string strNotificationSubject = string.Empty;
        private string strNotificationBody = string.Empty;

        private string ipFrom = string.Empty;
        private string ipTo = string.Empty;

        #region Constructor

        public TemplateParamWrapper()
        {
            this.items = new Dictionary<string, ParamItem>();
            
            this.GetStortedFolder();
        }

        /// <summary>
        /// Builds the profile query from the given paths, so SetSelectedItem and ReadGroup do not
        /// fetch the default one.
        /// </summary>
        public TemplateParamWrapper(string dirpath, string profilepath)
        {
            this.query = new TemplateProfileQuery(dirpath, profilepath);

            this.items = new Dictionary<string, ParamItem>();

            this.GetStortedFolder();
        }

        public string TemplateID
        {
            get{ return this.template_ID; }
            set{ this.template_ID = value; }
        }

        /// <summary>
        /// Derives the resource and export folders from the install path and language. The parts
        /// are joined with no separator added: install "C:/App/" with language "en" gives
        /// "C:/App/Resource/en/". Must run before SetSelectedItem, which builds file paths from
        /// strFilePath.
        /// </summary>
        private void GetStortedFolder()
        {
            string _installpath = ReportUtility.GetInstallPath();

            string _installlanguage = ReportUtility.GetInstallLanguage();

            this.strFilePath = string.Format("{0}Resource/{1}/",
                                             _installpath,
                                             _installlanguage);

            this.strExportPath = string.Format("{0}WebUI/exports/",
                                               _installpath);
        }

        public string IPFrom
        {
            get{ return this.ipFrom; }
            set{ this.ipFrom = value; }
        }

        public string IPTo
        {
            get{ return this.ipTo; }
            set { this.ipTo = value; }
        }

        public string MailSubject
        {
            get { return this.strNotificationSubject; }
            set { this.strNotificationSubject = value; }
        }

        public string MailBody
        {
            get { return this.strNotificationBody; }
            set { this.strNotificationBody = value; }
        }

        public string RPTFilePathName
        {
            get { return this.rptFilePathName; }
            set { this.rptFilePathName = value; }
        }


        /// <summary>
        /// Replaces the current selection. For CM30, seletionList is a comma-separated list of item
        /// IDs. For CM25, it is a single template ID.
        /// </summary>
        public void SetSelectedItem(TemplateVersion ver, string seletionList)
        {
            if (this.query == null)
            { this.query = ReportUtility.GetTemplateProfileQuery(); }
            
            this.items.Clear();

            if (ver == TemplateVersion.CM30)
            {
                // CM30 uses the main report file under Reports whatever items are chosen. The
                // selected items become sub-reports inside it.
                this.rptFilePathName = this.strFilePath + "Reports\\MainReport.rpt";
                
                this.Set30TemplateList(seletionList);
            }
            else if (ver == TemplateVersion.CM25)
            {
                this.template_ID = seletionList;

                // An empty CM25 ID skips the lookup, so rptFilePathName and TemplateName keep
                // their previous values.
                if (this.template_ID != string.Empty)
                {
                    string _initfile = this.strFilePath + "Reports/ReportInitFile.xml";

                    // Reads the report init file in the resource folder to map the template ID to
                    // its report file path and display name.
                    ReportInitWrapper _init = new ReportInitWrapper(_initfile);

                    ReportItemPair _templateItem = _init.GetItemByID(this.template_ID);

                    this.rptFilePathName = this.strFilePath + _templateItem.Path;

                    this.TemplateName = _templateItem.Name;
                }
            }
        }

        /// <summary>
        /// Splits on commas without trimming, so "A, B" yields the keys "A" and " B", and an empty
        /// string yields one empty ID. Each ID is resolved to a ParamItem through the profile
        /// query.
        /// </summary>
        private void Set30TemplateList(string selections)
        {
            string[] _items = selections.Split(new char[] { ',' });

            for (int _i = 0; _i < _items.Length; _i++ )
            {
                this.items.Add(_items[_i], this.query.GetParamItemByID(_items[_i]));
            }
        }
        #endregion Constructor

        #region Interface
        #region SelectedItemIDs
        /// <summary>
        /// A list of template ids the order of which is defined by the sequene of the paramerters in the template gui
        /// </summary>
        public List<string> SelectedItemIDs
        {
            // Returns a new list copied from the dictionary keys, so changing the list leaves the
            // selection unchanged.
            get
            {
                List<string> _items = new List<string>();

                Dictionary<string, ParamItem>.KeyCollection _keys = this.items.Keys;

                foreach (string _key in _keys)
                {
                    _items.Add(_key);
                }
                return _items;
            }
        }
        #endregion

        #region GetGroupNeededList
        /// <summary>
        /// A list of keys of grouping options that need be set.
        /// </summary>
        /// <returns></returns>
        public List<string> GroupValueNeededList()
        {
            // Collects the GroupKey of each item that has a group or top-N option. These are the
            // keys a caller must supply through SetGroupValue.
            List<string> _values = new List<string>();

            Dictionary<string, ParamItem>.KeyCollection _keys = this.items.Keys;

            foreach (string _key in _keys)
            {
                if (this.items[_key].HasGroup || this.items[_key].HasTopN)
                {
                    _values.Add(this.items[_key].GroupKey);
                }
            }
            return _values;
        }
        #endregion


        #region GetGroupValueWithKey

        /// <summary>
        /// Maps each GroupKey to its current GroupValue for items with a group or top-N option. The
        /// same keys are accepted by SetGroupValue.
        /// </summary>
        public Dictionary<string, string> GetGroupValueWithKey()
        {
            Dictionary<string, string> _groupValues = new Dictionary<string,string>();

            Dictionary<string, ParamItem>.KeyCollection _keys = this.items.Keys;

            foreach (string _key in _keys)
            {
                if (this.items[_key].HasGroup || this.items[_key].HasTopN)
                {
                    _groupValues.Add(this.items[_key].GroupKey, this.items[_key].GroupValue); 
                }
            }

            return _groupValues;
        }
        #endregion

        #region SetGroupValue

        /// <summary>
        /// Recovers the item ID by cutting off the key's suffix: "A12_TOP_N" and "A12_GROUP_PERIOD"
        /// both resolve to "A12". An id with neither suffix makes IndexOf return -1, and Substring
        /// then throws ArgumentOutOfRangeException. An unknown ID throws KeyNotFoundException.
        /// </summary>
        public void SetGroupValue(string id, string value)
        {
            string _ditminedID = string.Empty;

            if (id.Contains("_GROUP_PERIOD"))
            {
                _ditminedID = id.Substring(0, id.IndexOf("_GROUP_PERIOD"));
            }
            else
            {
                _ditminedID = id.Substring(0, id.IndexOf("_TOP_N"));
            }

            this.items[_ditminedID].GroupValue = value;
        }

        #endregion

        #region GetTemplateParam

        /// <summary>
        /// Produces the full parameter document as a string. Its Group and P layout is what
        /// SetTemplateParam and ReadGroup parse, so any element name changed here must change there
        /// too.
        /// </summary>
        public string GetTemplateParam()
        {
            StringBuilder _sb = new StringBuilder();

            _sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?> ");
            // The header attributes are the literal text "NULL", not empty values.
            _sb.Append("<Document DstID=\"NULL\" SrcID=\"NULL\" DstType=\"NULL\" SrcType=\"NULL\" Version=\"NULL\">");
            _sb.Append("<MSG Type=\"NULL\">");

            int _index = 1;

            Dictionary<string, ParamItem>.KeyCollection _keys = this.items.Keys;

            foreach (string _key in _keys)
            {
                // The wrapper's IPFrom and IPTo overwrite each item's range before writing. As a
                // result every group carries the same range, and any range loaded by ReadGroup is
                // replaced here.
                this.items[_key].IPFrom = this.ipFrom;
                this.items[_key].IPEnd = this.ipTo;

                // Groups are numbered Type="1", "2" and so on, in the dictionary's enumeration
                // order.
                _sb.Append("<Group Type=\"" + _index.ToString() + "\">");
                _sb.Append(this.items[_key].InnerXml);
                _sb.Append("</Group>");

                _index++;
            }
            // These report-wide P elements sit directly under MSG. Their names match the cases in
            // SetTemplateParam so the values survive a write-then-read.
            _sb.Append("<P Name=\"DateTo\" Value=\"" + SecurityElement.Escape(DataTo) + "\"></P>");
            _sb.Append("<P Name=\"ID_DestinationType\" Value=\"" + SecurityElement.Escape(DestinationType) + "\"></P>");
            _sb.Append("<P Name=\"ID_ExportFormatType\" Value=\"" + SecurityElement.Escape(ExportFormatType) + "\"></P>");
            _sb.Append("<P Name=\"ID_REPORT_DESCRIPTION\" Value=\"" + SecurityElement.Escape(Description) + "\"></P>");
            _sb.Append("<P Name=\"ID_REPORT_TEMPLATE_ID\" Value=\"" + SecurityElement.Escape(template_ID) + "\"></P>");
            _sb.Append("<P Name=\"ID_REPORT_TITLE\" Value=\"" + SecurityElement.Escape(Title) + "\"></P>");
            _sb.Append("<P Name=\"ID_RPT_IsUsingCalendarDay\" Value=\"" + SecurityElement.Escape(IsUsingCalendarDay) + "\"></P>");
            _sb.Append("<P Name=\"ID_RPT_IssueUser\" Value=\"" + SecurityElement.Escape(IssueUser) + "\"></P>");
            _sb.Append("<P Name=\"RPTFilePathName\" Value=\"" + SecurityElement.Escape(rptFilePathName) + "\"></P>");
            _sb.Append("<P Name=\"ID_RPT_NotificationSubject\" Value=\"" + SecurityElement.Escape(strNotificationSubject) + "\"></P>");
            _sb.Append("<P Name=\"ID_RPT_NotificationBody\" Value=\"" + SecurityElement.Escape(strNotificationBody) + "\"></P>");
            _sb.Append("</MSG>");
            _sb.Append("</Document>");

            return _sb.ToString();
        }
        #endregion GetTemplateParam

        #region GetTemplateNameList

        /// <summary>
        /// Builds an HTML numbered list such as "1. Sales&lt;br/&gt;2. Ops&lt;br/&gt;". With no
        /// items it returns an empty string.
        /// </summary>
        public string GetTemplateNameList()
        {
            StringBuilder _sb = new StringBuilder();

            if (this.items.Count > 0)
            {
                int _index = 1;

                Dictionary<string, ParamItem>.KeyCollection _keys = this.items.Keys;

                foreach (string _key in _keys)
                {
                    _sb.Append(_index.ToString() + ". " + items[_key].Title + "<br/>");

                    _index++;
                }
            }
            return _sb.ToString();
        }
        #endregion

        #region SetTemplateParam

        /// <summary>
        /// Loads a document produced by GetTemplateParam. LoadXml throws XmlException on malformed
        /// input. Groups are read first, which replaces all items, and then the report-wide fields
        /// are read.
        /// </summary>
        public void SetTemplateParam(string inputxml)
        {
            XmlDocument _xmldoc = new XmlDocument();

            _xmldoc.LoadXml(inputxml);

            this.ReadGroup(ref _xmldoc);

            // This path matches only P elements directly under MSG. P elements inside a Group are
            // handled by ReadGroup.
            string _query = "Document/MSG/P";

            XmlNodeList _items = _xmldoc.SelectNodes(_query);

            for (int _i = 0; _i < _items.Count; _i++)
            {
                // Each P must carry both Name and Value attributes, or the attribute lookup
                // returns null and a NullReferenceException follows. Names not listed below are
                // ignored.
                switch (_items[_i].Attributes["Name"].Value)
                {
                    case "DateTo":
                        this.DataTo = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_DestinationType":
                        this.DestinationType = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_ExportFormatType":
                        this.ExportFormatType = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_REPORT_DESCRIPTION":
                        this.Description = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_REPORT_TEMPLATE_ID":
                        this.template_ID = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_REPORT_TITLE":
                        this.Title = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_RPT_IsUsingCalendarDay":
                        this.IsUsingCalendarDay = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_RPT_IssueUser":
                        this.IssueUser = _items[_i].Attributes["Value"].Value;
                        break;
                    case "RPTFilePathName":
                        this.rptFilePathName = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_RPT_NotificationSubject":
                        strNotificationSubject = _items[_i].Attributes["Value"].Value;
                        break;
                    case "ID_RPT_NotificationBody":
                        strNotificationBody = _items[_i].Attributes["Value"].Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds items from the Group elements. Each Group becomes a ParamItem, which is filled
        /// from that Group's child P elements.
        /// </summary>
        private void ReadGroup(ref XmlDocument doc)
        {
            if (this.query == null)
            { this.query = ReportUtility.GetTemplateProfileQuery(); }

            this.items.Clear();

            string _query = "Document/MSG/Group";

            XmlNodeList _items = doc.SelectNodes(_query);

            for (int _i = 0; _i < _items.Count; _i++)
            {
                ParamItem _item = new ParamItem();

                for (int _j = 0; _j < _items[_i].ChildNodes.Count; _j++)
                {
                    XmlNode _node = _items[_i].ChildNodes[_j];

                    // Each child of a Group must have a Name attribute. Unknown names leave the
                    // item untouched.
                    switch (_node.Attributes["Name"].Value)
                    {
                        case "SubReportTitle":
                            _item.Title = _node.Attributes["Value"].Value;
                            break;
                        case "RPTFilePathName":
                            _item.Filepath = _node.Attributes["Value"].Value;
                            break;
                        case "ID_Group":
                            _item.HasGroup = true;
                            _item.GroupValue = _node.Attributes["Value"].Value;
                            break;
                        case "ID_TOP_N":
                            _item.HasTopN = true;
                            _item.GroupValue = _node.Attributes["Value"].Value;
                            break;
                        case "IPFrom":
                            _item.HasIP = true;
                            // Addresses are stored without the three-digit padding; InnerXml adds
                            // it again when the document is rewritten.
                            _item.IPFrom = this.ReviseIP(_node.Attributes["Value"].Value);
                            break;
                        case "IPEnd":
                            _item.HasIP = true;
                            _item.IPEnd = this.ReviseIP(_node.Attributes["Value"].Value);
                            break;
                        default:
                            break;
                    }
                }

                // The item's ID is found by looking up its title in the profile query. If two
                // groups resolve to the same ID, Add throws ArgumentException.
                _item.ID = this.query.GetIDByTitle(_item.Title);

                // When a group has both options, the top-N suffix wins for GroupKey.
                if (_item.HasTopN)
                {
                    _item.GroupKey = _item.ID + "_TOP_N";
                }
                else if (_item.HasGroup)
                {
                    _item.GroupKey = _item.ID + "_GROUP_PERIOD";
                }

                this.items.Add(_item.ID, _item);
            }
        }

        private string ReviseIP(string input)
        {
            string[] _ipslice = input.Split(new char[] { '.' });

            string _output = string.Empty;

            for (int i = 0; i < _ipslice.Length; i++)
            {
                string _trimmed = _ipslice[i].TrimStart(new char[] { '0' });

                // An all-zero part such as "000" becomes "0". An empty part stays empty.
                if (_trimmed.Length == 0 && _ipslice[i].Length > 0)
                { _trimmed = "0"; }

                _output = _output + _trimmed + ".";
            }

            _output = _output.TrimEnd(new char[] { '.' });

            return _output;
        }



        #endregion SetTemplateParam     

        #endregion Interface
    }
}
