/*
 * Holds the settings of one scheduled report and converts them into the forms other code
 * exchanges. Most members are plain get/set pairs over protected fields. The non-trivial paths
 * share one TemplateParamWrapper created in the constructor, which the Templates setter,
 * TemplateParam and the template and group-value methods all read or change. TemplateParam's
 * getter copies name, issuer, format, calendar-day flag, next-submit date, an IP range and mail
 * text into that wrapper and returns its serialized string, and its setter parses such a string
 * back. GetMailList and SetMaillist convert between comma-separated group and user fields and one
 * semicolon list in which group entries carry a (G) prefix.
 */
using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Scheduled report profile object
    /// </summary>
    public class ReportProfile
    {
        #region Member variables

        protected string id = string.Empty;

        protected string name = string.Empty;

        protected string desc = string.Empty;

        protected ReportType m_Type;

        /// <summary>
        /// Defaults to CM50, a version for which the Templates setter only stores the value and
        /// does not touch the wrapper.
        /// </summary>
        protected TemplateVersion version = TemplateVersion.CM50;

        protected string templates = string.Empty;

        protected string templateNames = string.Empty;

        protected string targets = string.Empty;

        protected DateTime created;

        protected DateTime lastSubmitted;

        protected DateTime nextSubmit;

        protected int format;

        protected int frequencyEveryX = 1;

        protected int frequencyOption = 0;

        protected int frequency;

        protected DateTime dateFrom;

        protected DateTime dateTo;

        protected bool useCalDay;

        protected bool enableAtt;

        protected string mailSubject = string.Empty;

        protected string mailBody = string.Empty;

        protected string recGroup = string.Empty;

        protected string recUser = string.Empty;

        protected bool isStop;

        protected string issuer = string.Empty;

        /// <summary>
        /// Selects how ParseIPString builds the address range: 1 gives a fixed full range, 2 uses
        /// the two fields as given, and 3 treats ipField1 as a start address and ipField2 as a
        /// prefix length; any other value yields empty strings.
        /// </summary>
        protected int ipType;

        protected string ipField1 = string.Empty;

        protected string ipField2 = string.Empty;

        protected string param = string.Empty;

        /// <summary>
        /// Assigned only in the constructor, so template selections and group values set on it
        /// persist across later reads and writes of TemplateParam.
        /// </summary>
        private TemplateParamWrapper paramWrapper;

        #endregion

        #region Constructor/Destructor

        public ReportProfile()
        {
            // Every timestamp starts at construction time, so an unset range or schedule is a
            // zero-length span at that moment rather than DateTime.MinValue.
            this.created = DateTime.Now;
            this.lastSubmitted = DateTime.Now;
            this.nextSubmit = DateTime.Now;
            this.dateFrom = DateTime.Now;
            this.dateTo = DateTime.Now;
            this.paramWrapper = new TemplateParamWrapper();
        }

        #endregion

        #region Properties

        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Description
        {
            get { return desc; }
            set { desc = value; }
        }

        public ReportType MyType
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public TemplateVersion Version
        {
            get { return version; }
            set { version = value; }
        }

        public string Templates
        {
            get { return templates; }
            set { 
                // Set Version before this property, because the value is routed by the version
                // current at this moment: CM30 stores it as TemplateID and CM25 as a selected
                // item.
                templates = value;
                // update items in paramWrapper
                if (version == TemplateVersion.CM30)
                    paramWrapper.TemplateID = value;
                else if (version == TemplateVersion.CM25)
                    paramWrapper.SetSelectedItem( TemplateVersion.CM25, value);
            }
        }

        // Display template names separated by \n 
        public string TemplateName
        {
            get { return templateNames; }
            set { templateNames = value; }
        }


        /// <summary>
        /// "+ServerId" stands for OPSM, ";ServerId,GUID" stands for ScanEngine, null stands for CM
        /// </summary>
        public string Target
        {
            get { return targets; }
            set { targets = value; }
        }

        public int FrequencyEveryX
        {
            get { return frequencyEveryX; }
            set { frequencyEveryX = value; }
        }

        public int FrequencyOption
        {
            get { return frequencyOption; }
            set { frequencyOption = value; }
        }

        /// <summary>
        /// It is number (depends on the frequencyOption). 
        /// For example, if frequencyOption = 1 : weekly and frequency == number of weeks 
        /// </summary>
        public int Frequency
        {
            get { return frequency; }
            set { frequency = value; }
        }

        public DateTime From
        {
            get { return dateFrom; }
            set { dateFrom = value; }
        }

        public DateTime To
        {
            get { return dateTo; }
            set { dateTo = value; }
        }

        /// <summary>
        /// The time report profile is created
        /// </summary>
        public DateTime CreatedTime
        {
            get { return created; }
            set { created = value; }
        }

        /// <summary>
        /// Last time report is sumitted
        /// </summary>
        public DateTime LastSubmittedTime
        {
            get { return lastSubmitted; }
            set { lastSubmitted = value; }
        }

        /// <summary>
        /// Next schedule that report will be submitted
        /// </summary>
        public DateTime NextSubmitTime
        {
            get { return nextSubmit; }
            set { nextSubmit = value; }
        }

        public int Format
        {
            get { return format; }
            set { format = value; }
        }

        public bool IsUseCalendarDay
        {
            get { return useCalDay; }
            set { useCalDay = value; }
        }

        public bool EnableAttachment
        {
            get { return enableAtt; }
            set { enableAtt = value; }
        }

        public string MailSubject
        {
            get { return mailSubject; }
            set { mailSubject = value; }
        }

        public string MailBody
        {
            get { return mailBody; }
            set { mailBody = value; }
        }

        public string RecipientGroup
        {
            get { return recGroup; }
            set { recGroup = value; }
        }

        public string RecipientUser
        {
            get { return recUser; }
            set { recUser = value; }
        }
        public string GetMailList()
        {
            // Prefixes every group with (G) and turns commas into semicolons; for example, groups
            // "a,b" and users "u1,u2" become "(G)a;(G)b;" plus "u1;u2;", giving
            // "(G)a;(G)b;u1;u2;". Both fields must be non-null, since Replace is called on them.
            string strGrp = "(G)" + recGroup.Replace(",", ";(G)");
            
            // The string always starts with (G), so this check is safe on length; it is true for
            // an empty group list ("(G)" trims to "") or a trailing comma ("a," gives "(G)a;(G)",
            // which trims to "(G)a;").
            if (strGrp.Substring(strGrp.Length-3) == "(G)")
                strGrp = strGrp.Substring(0,strGrp.LastIndexOf("(G)"));
            else
                strGrp += ";";


            // Users get no empty check, so with no users the result still ends in a lone ";", and
            // with no recipients at all the result is ";".
            string strUser = recUser.Replace(",", ";") + ";";
            
            return strGrp + strUser; 

        }
        public void SetMaillist(ref string input)
        {
            // Both fields are cleared first, so the new list replaces the old recipients instead
            // of adding to them.
            this.recGroup = string.Empty;
            this.recUser = string.Empty;

            string[] receipient = input.Split(';');
            string groupStr = "(G)";
            for (int i = 0; i < receipient.Length; i++)
            {
                if (receipient[i] != string.Empty)
                {
                    // An entry containing (G) anywhere counts as a group, and its first three
                    // characters are dropped. This makes SetMaillist the inverse of GetMailList:
                    // "(G)a;(G)b;u1;u2;" yields groups "a,b" and users "u1,u2".
                    if (receipient[i].Contains(groupStr))
                    {
                        this.recGroup = recGroup + receipient[i].Substring(groupStr.Length) + ",";
                    }
                    else
                    {
                        this.recUser = recUser + receipient[i] + ",";
                    }
                }
            }

            // Each kept entry adds a trailing comma while building, so the last one is removed
            // here.
            this.recGroup = this.recGroup.TrimEnd(',');
            this.recUser = this.recUser.TrimEnd(',');
        }

        public bool IsStop
        {
            get { return isStop; }
            set { isStop = value; }
        }

        public string Issuer
        {
            get { return issuer; }
            set { issuer = value; }
        }

        public int IPType
        {
            get { return ipType; }
            set { ipType = value; }
        }

        public string IPField1
        {
            get { return ipField1; }
            set { ipField1 = value; }
        }

        public string IPField2
        {
            get { return ipField2; }
            set { ipField2 = value; }
        }
        public string ExtensibleParameter
        {
            get { return param; }
            set { param = value; }
        }
        #region LoadParamWrapper to generate cryptic string (string TemplateParamter)
        public string TemplateParam
        {
            get
            {
                // 1.load value to wrapper
                if ((int)(this.version) == (int)TemplateVersion.CM25)
                    this.paramWrapper.TemplateID = this.Templates;
                else
                    this.paramWrapper.TemplateID = "";

                this.paramWrapper.Title = this.name;
                this.paramWrapper.IssueUser = this.issuer;
                this.paramWrapper.ExportFormatType = this.format.ToString();
                // The destination type is always sent as "1", whatever the profile's other
                // settings are.
                this.paramWrapper.DestinationType = "1";
                if (this.IsUseCalendarDay)
                    this.paramWrapper.IsUsingCalendarDay = "1";
                else
                    this.paramWrapper.IsUsingCalendarDay = "0";
                // The date comes from the next scheduled submit, with the time fixed at midnight;
                // months and days are not zero-padded, so month 3 day 5 appears as "-3-5".
                this.paramWrapper.DataTo = this.nextSubmit.Year + "-" + this.nextSubmit.Month + "-" + this.nextSubmit.Day + " 00:00:00";

                string strFr = string.Empty;
                string strTo = string.Empty;

                // Either output stays empty when ipType is not 1, 2 or 3.
                this.ParseIPString(out strFr, out strTo);
                this.paramWrapper.IPFrom = strFr;
                this.paramWrapper.IPTo = strTo;
                // Mail text passes through ReviseXMLInput before serialization, and the setter
                // applies ReviseXMLOutput to undo it.
                this.paramWrapper.MailSubject = ReportUtility.ReviseXMLInput(this.mailSubject);
                this.paramWrapper.MailBody = ReportUtility.ReviseXMLInput(this.mailBody);
                
                return this.paramWrapper.GetTemplateParam();
            }

            set
            {
                // Only the mail subject and body are copied back into this profile; any other
                // values parsed from the string remain only in the wrapper.
                this.paramWrapper.SetTemplateParam(value);
                this.mailSubject = ReportUtility.ReviseXMLOutput(this.paramWrapper.MailSubject);
                this.mailBody = ReportUtility.ReviseXMLOutput(this.paramWrapper.MailBody);
            }
        }
        #endregion
        public string TemplateNameList
        {
            get
            {
                return this.paramWrapper.GetTemplateNameList();
            }
        }
        /// <summary>
        /// Uses the profile's current version, so the same string is read differently under CM25
        /// and other versions.
        /// </summary>
        public void SetTemplateItems(string tmp30)
        {
            this.paramWrapper.SetSelectedItem(this.version, tmp30);
        }
        public List<string> GetListofValueNeededGroupIDs()
        {
            return paramWrapper.GroupValueNeededList();
        }
        public void SetGroupValue(string id, string value)
        {
            this.paramWrapper.SetGroupValue(id, value);
        }
        //Key is template id
        public Dictionary<string, string> GetGroupValueWithKey()
        {
            return this.paramWrapper.GetGroupValueWithKey();
        }
        public List<string> GetSelectedCM30Items()
        {
            return this.paramWrapper.SelectedItemIDs;
        }

        #endregion

        #region  helper function

        /// <summary>
        /// Convert from ipfield and ipfield2 to string for ipfrom and ipto
        /// </summary>
        private int[] iMaskBitArray = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };
        #region without change of "mask" value for repost task
        /// <summary>
        /// Turns a start address and a prefix length (the mask string is parsed as an integer such
        /// as 24) into a first and last host address. The start must be four dotted integers and
        /// the prefix must be 0 to 32; otherwise int.Parse or the four-entry arrays throw.
        /// </summary>
        private void CalculateMask(string start, string mask, ref string ipfrom, ref string ipto)
        {
            string[] fromStrs = start.Split('.');
            int[] fromIP = new int[4] { int.Parse(fromStrs[0]), int.Parse(fromStrs[1]), int.Parse(fromStrs[2]), int.Parse(fromStrs[3]) };
            int[] endIP = new int[4];
            int[] inMask = new int[4];

            int j = 0, k = 0, i = 0, octet = 0;
            int prefix = int.Parse(mask);

            // Builds the netmask one octet at a time by summing the bit values from high to low.
            // For example, prefix 20 gives 255, 255 and then 0x80+0x40+0x20+0x10 = 240; any later
            // octets stay 0 from the array default.
            for (i = 0; i < prefix; )
            {
                for (j = k = 0; k < 8 && i < prefix; ++i, ++k)
                { j += iMaskBitArray[k]; }
                inMask[octet] = j; ++octet;
            }

            // Clears the host bits of the start address; for example, a third octet of 37 under
            // mask 240 becomes 32.
            for (i = 0; i < 4; ++i)
            { fromIP[i] &= inMask[i]; }

            for (i = 0; i < 4; ++i)
            {
                // Copies full-mask octets and sets the first partial octet to its highest value,
                // then stops. With the example above this gives 256-240+32-1 = 47, and the octets
                // after it are left at 0.
                if (inMask[i] != 0xff) { endIP[i] = 0x100 - inMask[i] + fromIP[i] - 1; break; }
                else { endIP[i] = fromIP[i]; continue; }
            }

            // In host octets, an end of 0 becomes 255 and a start of 0 becomes 1, so the range
            // skips the network and broadcast values.
            for (i = 0; i < 4; ++i)
            {
                if (inMask[i] == 0xff) continue;
                if (0 == endIP[i]) endIP[i] = 0xff;
                if (0 == fromIP[i]) fromIP[i] = 0x1;
            }

            // Always lowers the last octet by one. For prefix 24 this takes a.b.c.1–a.b.c.255 to
            // a.b.c.1–a.b.c.254, and for prefix 20 with 37 it gives a.b.32.1–a.b.47.254.
            endIP[3]--;

            ipfrom = string.Format("{0}.{1}.{2}.{3}",
                fromIP[0].ToString(), fromIP[1].ToString(),
                fromIP[2].ToString(), fromIP[3].ToString());
            ipto = string.Format("{0}.{1}.{2}.{3}",
                endIP[0].ToString(), endIP[1].ToString(),
                endIP[2].ToString(), endIP[3].ToString());
        }
        #endregion
        private void ParseIPString(out string ipfrom, out string ipto)
        {
            ipfrom = string.Empty;
            ipto = string.Empty;

            switch (this.ipType)
            {
                case 1:
                    ipfrom = "1.1.1.1";
                    ipto = "255.255.255.255";
                    break;
                case 2:
                    ipfrom = this.ipField1;
                    ipto = ipField2;
                    break;
                case 3:
                    this.CalculateMask(this.ipField1, this.ipField2, ref ipfrom, ref ipto);
                    break;
                default:
                    break;
            }
        }

       

        #endregion
    }
}
