/*
 * Sends report output by SMTP for one report instance or for several forwarded instances. Group
 * names are expanded to user IDs through the database. User IDs are turned into mail addresses by
 * an IPC query to the command processor. Extra addresses stored for each group are added as well.
 * When the mail is sent, finished instances are looked up, their files are attached either one by
 * one or zipped into one file, and the body is built from resource templates. The per-instance
 * file names found while attaching are quoted in the body, so attaching must happen before the
 * body is built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using log4net;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.IPC;
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// m_isForward chooses between the two modes. False means the single-instance mail with the
    /// regular templates. True means the forward mail that lists every instance in m_InstIDs.
    /// </summary>
    public class ReportDeliverer
    {
        private string strRptFolder;
        private string strOldFolder;

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ReportDeliverer));
        /// <summary>
        /// Loads the log4net settings from the file returned by ReportUtility. Both constructors
        /// call it first.
        /// </summary>
        private void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(ReportUtility.GetLoggerLocation()));
        }

        /// <summary>
        /// Single-instance mode: takes name, period, format, subject, body and attach flag from the
        /// instance. The zip is named after the report. The recipient list is resolved at once
        /// through InitMailList, so this constructor already queries the database and the command
        /// processor.
        /// </summary>
        public ReportDeliverer(ReportInstance instance)
        {
            InitLog4net();
            GetStortedFolder();
            m_ReportName = instance.Name;
            m_InstIDs = new List<string>();
            m_InstIDs.Add(instance.ID);
            m_isAttached = instance.IsAttached;
            m_From = instance.DateFrom;
            m_To = instance.DateTo;
            m_Format = (int)instance.Format;
            m_Subject = instance.NotifictionSubject;
            m_Body = instance.NotifictionBody;
            m_ZipFileName = instance.Name + ".zip";
            m_Zipfile = strRptFolder + m_ZipFileName;
            m_RecpientList = new List<string>();
            IConnectionString tmp = new WebConnectionStrings("db_CMConnectionString");
            m_iConnStr = tmp;
            m_FileList = new Dictionary<string, string>();
            InitMailList(instance.Recipients);
        }

        /// <summary>
        /// Forward mode: the zip name carries a timestamp, and the mail and extra-address lists
        /// start empty. Recipients therefore have to be set through SetMailList or InitMailList
        /// before SendMail.
        /// </summary>
        public ReportDeliverer(List<string> instids, string sender, bool isattach,string mailSubject,string mailBody)
        {
            InitLog4net();
            GetStortedFolder();

            m_InstIDs = instids;
            m_Issuer = sender;
            m_isAttached = isattach;
            m_ZipFileName = string.Format("Reports_{0}.zip", DateTime.Now.ToString(FactoryResource.FileTimePattern));
            m_Zipfile = strRptFolder + m_ZipFileName;
            m_RecpientList = new List<string>();
            IConnectionString tmp = new WebConnectionStrings("db_CMConnectionString");
            m_iConnStr = tmp;
            m_MailList = new Dictionary<string, string>();
            m_AddedEMails = new List<string>();
            m_isForward = true;
            m_FileList = new Dictionary<string, string>();
            m_Subject = mailSubject;
            m_Body = mailBody;
        }

        /// <summary>
        /// Appends to the comma-separated user string each group member not already in it. Example:
        /// users "u1,u2" and group members [u2, u3] give "u1,u2,u3".
        /// </summary>
        private string FilterUserList(string users,List<string> group_user_list)
        {
            string result = users;
            string[] users_arry = users.Split(',');
            bool isfind;
            foreach(string gname in group_user_list)
            {
                isfind = false;
                foreach(string name in users_arry)
                {
                    if (name == gname)
                    {
                        isfind = true;
                        break;
                    }
                }

                if(!isfind)
                    result = result + "," + gname;
            }

            return result;
        }

        /// <summary>
        /// Every returned user ID goes into m_RecpientList. Only users with a non-empty address go
        /// into m_MailList, keyed by user ID.
        /// </summary>
        private void AddToMailList(string xmlResult)
        {
            UserInfoXmlWrapper xmlWrapper = new UserInfoXmlWrapper();
            xmlWrapper.LoadXml(xmlResult);
            Dictionary<String, UserInfoItem> userList = xmlWrapper.GetAllUserInfo();

            foreach (UserInfoItem m_userInfoItem in userList.Values)
            {
                m_RecpientList.Add(m_userInfoItem.Id);
                if (m_userInfoItem.Mail != null && m_userInfoItem.Mail != String.Empty)
                {
                    m_MailList.Add(m_userInfoItem.Id,
                            m_userInfoItem.Mail);
                }
            }
        }

        /// <summary>
        /// Resets both mail collections and rebuilds them from a comma-separated group list and
        /// user list. Group names are prefixed with "(G)" to match the stored group IDs. Example:
        /// "sales,ops" becomes "(G)sales" and "(G)ops". An empty final entry from a trailing comma,
        /// or an empty group string, gives a single empty ID. This keeps the IN list from being
        /// empty.
        /// </summary>
        public void SetMailList(string groups, string users)
        {
            m_MailList = new Dictionary<string, string>();
            m_AddedEMails = new List<string>();
            List<string> groupIds = new List<string>();
            if (groups != string.Empty)
            {
                string[] groupNames = groups.Split(',');
                for (int i = 0; i < groupNames.Length; i++)
                {
                    if (i == groupNames.Length - 1 && groupNames[i] == string.Empty)
                        groupIds.Add(string.Empty);
                    else
                        groupIds.Add("(G)" + groupNames[i]);
                }
            }
            else
            {
                groupIds.Add(string.Empty);
            }

            // The "@groups" placeholder is replaced below by one parameter per group ID, so group
            // names go in as parameter values and not as SQL text.
            string sqlCmd = string.Format("SELECT DISTINCT USER_ID FROM dbo.tb_GroupAndUserRelation WHERE GROUP_ID IN (@groups)");

            SqlConnection myConn = new SqlConnection(m_iConnStr.GetConnectionString());
            SqlCommand myCmd = new SqlCommand();
            myCmd.Connection = myConn;

            string strGroups = string.Empty;
            // Builds "@group0,@group1,..." and adds a matching parameter for each group ID. Both
            // queries reuse the command, so these parameters serve both.
            for (int i = 0; i < groupIds.Count; i++)
            {
                string paramName = "@group" + i;
                myCmd.Parameters.AddWithValue(paramName, groupIds[i]);
                strGroups += (i == 0 ? string.Empty : ",") + paramName;
            }
            sqlCmd = sqlCmd.Replace("@groups", strGroups);

            try
            {
                myConn.Open();
                myCmd.CommandText = sqlCmd;
                SqlDataReader myDataReader = myCmd.ExecuteReader();
                List<string> user_list = new List<string>();
                while (myDataReader.HasRows && myDataReader.Read())
                {
                    user_list.Add(myDataReader.GetString(0));
                }
                myDataReader.Close();

                // Merges the explicit users with the users from the groups, so one IPC call
                // fetches everyone's mail address.
                string users_all = FilterUserList(users,user_list);

                IConnectionString iconnstr = new WebConnectionStrings("db_CMConnectionString");
                // The command processor's port comes from the process table under
                // ID_CMD_PROCESSOR. A socket failure on this IPC is logged and rethrown below.
                int iCmdProcessorPort = ProcessInfoTable.GetProcessInfoTable(iconnstr).ProcessesInfo["ID_CMD_PROCESSOR"].Port;
                CALLEDORReportServerIPC reportServerIPC = new CALLEDORReportServerIPC();

                m_logger.Info("[ReportDeliverer::SetMailList] Users=" + users_all);

                string xmlResult = reportServerIPC.QueryUserInfo(iCmdProcessorPort, users_all);

                m_logger.Info("[ReportDeliverer::SetMailList] xmlResult=" + xmlResult);

                AddToMailList(xmlResult);

                #region add other emails
                // Reads the extra addresses stored for the same groups. Each value is a
                // ";"-separated list, and each address is added once however many groups list it.
                sqlCmd = "select Add_EMailAddress from dbo.tb_NtfUserGROUP where  GROUP_ID in (@groups) ";
                sqlCmd = sqlCmd.Replace("@groups", strGroups);
                myCmd.CommandText = sqlCmd;
                myDataReader = myCmd.ExecuteReader();
                string[] delimiters = new string[1];
                delimiters[0] = ";";
                string[] elements;
                while (myDataReader.HasRows && myDataReader.Read())
                {
                    if (!myDataReader.IsDBNull(0))
                    {
                        elements = myDataReader.GetString(0).Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < elements.Length; ++i )
                        {
                            if (!m_AddedEMails.Contains(elements[i]))
                                m_AddedEMails.Add(elements[i]);
                        }
                    }
                }
                myDataReader.Close();
                #endregion

            }
            catch (SqlException ex)
            {
                m_logger.Error("Exception occurs when reading MailList data from DB", ex);
                throw ex;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                m_logger.Error("Can't IPC to CmdProcessor to get UserInfo.", e);
                throw;
            }
            finally
            {
                // Closes the connection whether the queries succeed or throw.
                myConn.Close();
            }
        }

        public List<string> Recipients
        {
            get { return m_RecpientList; }
        }

        public string FailReason
        {
            get { return m_FailReason; }
        }

        private void GetStortedFolder()
        {
            strRptFolder = ReportUtility.GetReportExportDirectory();
            strOldFolder = ReportUtility.GetReportOldExportDirectory();
        }

        /// <summary>
        /// Splits a ";"-separated entry list into comma-separated groups and users, and skips empty
        /// entries. Example: "(G)sales;bob;;alice" gives groups "sales" and users "bob,alice". Any
        /// entry containing "(G)" counts as a group, and its first three characters are removed.
        /// </summary>
        private void AnalysisMaillist(string input, ref string groups, ref string users)
        {

            groups = string.Empty;
            users = string.Empty;

            string[] mailList = input.Split(';');
            const string gstr = "(G)";

            for (int i = 0; i < mailList.Length; i++)
            {
                if (mailList[i] == string.Empty) continue;
                if(mailList[i].Contains(gstr))
                    groups += mailList[i].Substring(gstr.Length) + ",";
                else
                    users += mailList[i] + ",";
            }

            groups = groups.TrimEnd(',');
            users = users.TrimEnd(',');
        }

        /// <summary>
        /// Turns the stored recipient string into groups and users, then resolves them through
        /// SetMailList.
        /// </summary>
        public void InitMailList(string mailList)
        {
            string users = string.Empty;
            string groups = string.Empty;
            string instid = m_InstIDs[0];
            AnalysisMaillist(mailList, ref groups, ref users);
            SetMailList(groups, users);
        }
        public void SetMailContent(string subject, string body)
        {
            m_Subject = subject;
            m_Body = body;
        }

        /// <summary>
        /// Reads the SMTP server, port, admin sender address and zip flag from the shared
        /// configuration file. A missing server or port ends with FailReason "NOSMTP" and false.
        /// Attachments are collected before the body, because the body quotes the file names that
        /// collection records. The zip file is deleted after sending. True is returned only when
        /// the sender reports the status "DONE"; any other status becomes FailReason.
        /// </summary>
        public bool SendMail()
        {
            SystemConfigurationXmlWrapper xmlWarpper = new SystemConfigurationXmlWrapper();
            xmlWarpper.LoadFromFile(Constants.SPCommonFilePath);

            string strServerName = xmlWarpper.GetValueByParameterName("m_strSMTPServerName");
            string strServerPort = xmlWarpper.GetValueByParameterName("m_strSMTPServerPort");
            string strAdminMail = xmlWarpper.GetValueByParameterName("m_strAdminEMailAddress");
            string strisZip = xmlWarpper.GetValueByParameterName("m_iZipReportAttachment");

            if (strServerName == string.Empty || strServerPort == string.Empty)
            {
                m_FailReason = "NOSMTP";
                return false;
            }

            // int.Parse throws if the configured port is not numeric. The same applies to the zip
            // flag below.
            SmtpSender sender = new SmtpSender(strServerName, int.Parse(strServerPort));
            sender.Sender = new PostAddress(FactoryResource.MailSender_Alias, strAdminMail);
            bool attachError = false;

            if (m_isAttached)
            {
                if (!DoAttach(sender, int.Parse(strisZip)))
                    attachError = true;
            }

            // Users with an address get a named entry. The extra group addresses are added after
            // them with an empty display name.
            Dictionary<string, string>.KeyCollection keys = m_MailList.Keys;
            foreach (string s in keys)
            {
                if (m_MailList[s] != string.Empty)
                {
                    sender.MailList.Add(new PostAddress(s, m_MailList[s]));
                }
            }
            foreach(string s in m_AddedEMails)
            {
                sender.MailList.Add(new PostAddress(string.Empty, s));
            }
            
            if (!m_isForward)
            {
                if (m_Subject == string.Empty)
                {
                    sender.Subject = string.Format(FactoryResource.MailSubjec_Regular, m_ReportName);
                }
                else
                {
                    sender.Subject = m_Subject;
                }
                // The template uses "%tab%" for tab characters and "%newline%" as its line
                // separator. The caller's own body text, if any, goes before the template lines.
                string[] resource = GetMailConent().Replace("%tab%", "\t").Split(new string[] { "%newline%" }, StringSplitOptions.None);
                StringBuilder sbBody = new StringBuilder();
                if (m_Body != string.Empty)
                    sbBody.AppendLine(m_Body);
                for (int i = 0; i < resource.Length; i++)
                {
                    sbBody.AppendLine(resource[i]);
                }
                sender.Body = sbBody.ToString();
            }
            else
            {
                if (m_Subject == string.Empty)
                {
                    sender.Subject = FactoryResource.MailSubjec_Forward;
                }
                else
                {
                    sender.Subject = m_Subject;
                }
                string[] resource = GetForwardConent().Replace("%tab%", "\t").Split(new string[] { "%newline%" }, StringSplitOptions.None);
                StringBuilder sbBody = new StringBuilder();
                if (m_Body != string.Empty)
                    sbBody.AppendLine(m_Body);
                for (int i = 0; i < resource.Length; i++)
                {
                    sbBody.AppendLine(resource[i]);
                }
                sender.Body = sbBody.ToString();
            }
            // The attachment-error note is added after the body is built, so it appears at the end
            // of both mail kinds.
            if (attachError)
                sender.Body += FactoryResource.MailBody_AttachmentError;
            sender.Send();
            DeleteZipFile();

            if (sender.Status == "DONE")
            {
                return true;
            }
            else
            {
                m_FailReason = sender.Status;
                return false;
            }
        }

        private string GetInstsString()
        {
            string result = string.Empty;
            for (int i = 0; i < m_InstIDs.Count; i++)
            {
                result += "@inst" + i + " ,";
            }
            return result.TrimEnd(',');
        }
        /// <summary>
        /// Finds the output files of the given IDs that have completed. Each ID may match either an
        /// instance ID or a report ID, so the parameter list is used twice. It returns full path to
        /// archive-relative name for attaching. As a side effect it records, in m_FileList,
        /// instance ID to the file name text used in the mail body.
        /// </summary>
        private Dictionary<string, string> GetFilePath()
        {
            Dictionary<string, string> fileList = new Dictionary<string, string>();
            string instsString = GetInstsString();
            string sqlCmd = string.Format("Select RPT_InstanceID, RPT_OutputFormat, RPT_Status, RPT_Version, RPT_InstanceLocation  From v_ReportInstance Where RPT_InstanceID in ({0}) or RPT_ID in ({1})", instsString, instsString);
            SqlConnection myConn = new SqlConnection(m_iConnStr.GetConnectionString()); ;
            SqlCommand myCmd = new SqlCommand();
            myCmd.CommandText = sqlCmd;
            myCmd.Connection = myConn;
            for (int i = 0; i < m_InstIDs.Count; i++)
            {
                // Each parameter is fixed at 36 characters, and Substring throws for an ID shorter
                // than that.
                myCmd.Parameters.Add("@inst" + i, System.Data.SqlDbType.Char, 36).Value = m_InstIDs[i].Substring(0, 36);
            }
            try
            {
                myConn.Open();
                SqlDataReader myDataReader = myCmd.ExecuteReader();
                while (myDataReader.HasRows && myDataReader.Read())
                {
                    string instid = myDataReader.GetString(0);
                    if (myDataReader.GetInt32(2) == (int)InstanceStatus.Complete )
                    {
                        string filename = string.Empty;
                        // CM50 rows keep their files in the current export folder under the stored
                        // report name. Every other version uses the old folder and instance-ID
                        // file names.
                        if (myDataReader.GetInt32(3) == (int)TemplateVersion.CM50)
                        {
                            filename = AddNewReports(instid, myDataReader.GetInt32(1),myDataReader.GetString(4), ref fileList);
                            m_logger.Debug(string.Format(" New report format : file Name = {0}", filename));
                        }
                        else
                        {
                            filename = AddOldReports(instid, myDataReader.GetInt32(1), ref fileList);
                            m_logger.Debug(string.Format(" Old report format : file Name = {0}", filename));
                        }
                        // Keyed by instance ID. A second row with the same instance ID would make
                        // Add throw.
                        m_FileList.Add(instid, filename);
                    }
                }
                myDataReader.Close();
            }
            catch (SqlException e)
            {
                m_logger.Error("Exception occurs when collecting file paths", e);
                throw e;
            }
            catch (Exception ex)
            {
                m_logger.Error("Exception occurs when collecting file paths", ex);
                throw ex;
            }
            finally
            {
                myConn.Close();
            }
            return fileList;
        }

        /// <summary>
        /// Looks in the old export folder for a file named after the instance ID with an extension
        /// chosen by the numeric format code: 31 gives .pdf, 4 gives .rtf and 99 gives .rpt. It
        /// adds the file to the list and returns its short name. The HTML code, unknown codes and
        /// missing files return an empty string and add nothing.
        /// </summary>
        private string AddOldReports( string instid, int format, ref Dictionary<string, string> filelist)
        {
            string shortPath = string.Empty;
            switch (format)
            {
                case 31:// pdf
                    if (System.IO.File.Exists(strOldFolder + instid + ".pdf"))
                    {
                        shortPath = instid + ".pdf";
                        filelist.Add(strOldFolder + shortPath, shortPath);
                        return shortPath;
                    }
                    break;
                case 4:// rtf
                    if (System.IO.File.Exists(strOldFolder + instid + ".rtf"))
                    {
                        shortPath = instid + ".rtf";
                        filelist.Add(strOldFolder + shortPath, shortPath);
                        return shortPath;
                    }
                    break;
                case 99:// csv
                    if (System.IO.File.Exists(strOldFolder + instid + ".rpt"))
                    {
                        shortPath = instid + ".rpt";
                        filelist.Add(strOldFolder + shortPath, shortPath);
                        return shortPath;
                    }
                    break;
                case 1:// html
                default:
                    return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// PDF, RTF and CSV output is a single file with the stored report name in the export
        /// folder. HTML output is a folder named after the instance ID. Every non-XML file in that
        /// folder and one level of subfolders is listed, and their names are returned joined with
        /// "; " for the mail body.
        /// </summary>
        private string AddNewReports(string instid, int format, string reportName, ref Dictionary<string, string> filelist)
        {
            string instFolder = strRptFolder + instid;
            string shortPath = string.Empty;
            m_logger.Debug(string.Format("Sub Folder = {0}", instFolder));
            switch (format)
            {
                case (int)OutputFormat.PDF:// pdf
                    if (System.IO.File.Exists(strRptFolder + reportName))
                    {
                        shortPath = reportName;
                        m_logger.Debug(string.Format("short Path = {0}, report Name = {1}", shortPath, reportName)); 
                        filelist.Add(strRptFolder + shortPath, shortPath);
                        return shortPath;
                    }
                    break;
                case (int)OutputFormat.HTML:// HTML
                    if (System.IO.Directory.Exists(instFolder))
                    {
                        string filepaths = string.Empty;
                        string[] files = System.IO.Directory.GetFiles(instFolder);
                        for (int i = 0; i < files.Length; i++)
                        {
                            if (!files[i].ToLower().EndsWith("xml"))
                            {
                                shortPath = instid + "/" + files[i].Substring(files[i].LastIndexOf('/') + 1);
                                filelist.Add(files[i], shortPath);
                                filepaths += files[i].Substring(files[i].LastIndexOf('/') + 1) + "; ";
                            }
                        }
                        string[] subDirs = System.IO.Directory.GetDirectories(instFolder);
                        foreach (string dir in subDirs)
                        {
                            files = System.IO.Directory.GetFiles(dir);
                            for (int i = 0; i < files.Length; i++)
                            {
                                if (!files[i].ToLower().EndsWith("xml"))
                                {
                                    // Backslashes are changed to forward slashes so the archive
                                    // name can be cut from the last "instid/". Example:
                                    // ".../abc/img/x.png" gives "abc/img/x.png", keeping the
                                    // subfolder inside the zip.
                                    string path = files[i].Replace('\\', '/');
                                    shortPath = path.Substring(path.LastIndexOf(instid + '/'));
                                    filelist.Add(files[i], shortPath);
                                    filepaths += files[i].Substring(files[i].LastIndexOf('/') + 1) + "; ";
                                }
                            }
                        }
                        return filepaths;
                    }
                    break;
                case (int)OldOutputFormat.RTF:// rtf
                    if (System.IO.File.Exists(strRptFolder + reportName))
                    {
                        shortPath = reportName;
                        filelist.Add(strRptFolder + shortPath, shortPath);
                        return shortPath;
                    }
                    break;
                case (int)OutputFormat.CSV:// cvs
                    if (System.IO.File.Exists(strRptFolder + reportName))
                    {
                        shortPath = reportName;
                        filelist.Add(strRptFolder + shortPath, shortPath);
                        return shortPath;
                    }
                    break;
            }
            return string.Empty;
        }

        /// <summary>
        /// With zip flag 1, every collected file is packed into m_Zipfile and that single file is
        /// attached. If packing fails, the method returns false and nothing is attached. With any
        /// other flag, each file is attached by its full path.
        /// </summary>
        private bool DoAttach(SmtpSender sender, int zipflag)
        {
            Dictionary<string, string> filelist = GetFilePath();
            if (zipflag == 1)
            {
                ZipWrapper zip = new ZipWrapper(m_Zipfile);
                zip.FileList = filelist;
                if (zip.Eecute())
                {
                    sender.Attachments.Add(m_Zipfile);
                    return true;
                }
                else
                    return false;
            }
            else
            {
                Dictionary<string, string>.KeyCollection keys = filelist.Keys;
                foreach (string s in keys)
                {
                    sender.Attachments.Add(s);
                }
                if (keys.Count == 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// A start date of 1 January 1900 means all dates. The old template versions CM25 and CM30
        /// format the period with the date-only pattern, and newer ones use the date-and-time
        /// pattern. The reason text is the file names recorded by GetFilePath. If none were
        /// recorded, it is a not-found message when attaching and a no-attachment message when not.
        /// </summary>
        private string GetReportInfoBodyByID(string instID, string reportname, DateTime dFrom, DateTime dTo, TemplateVersion version)
        {
            string strPeriod = string.Empty;
            string strReason = string.Empty;
            if (dFrom == new DateTime(1900, 1, 1))
            {
                strPeriod = FactoryResource.MailBody_PeriodAllDates;
            }
            else if (version == TemplateVersion.CM25 || version == TemplateVersion.CM30)//Old
            {
                strPeriod = string.Format(FactoryResource.MailBody_PeriodSpecify,
                    dFrom.ToString(FactoryResource.ReportDatePattern)
                    ,dTo.ToString(FactoryResource.ReportDatePattern));
            }
            else//new
            {
                strPeriod = string.Format(FactoryResource.MailBody_PeriodSpecify,
                    dFrom.ToString(FactoryResource.ReportDateTimePattern)
                    ,dTo.ToString(FactoryResource.ReportDateTimePattern));
            }

            if (m_FileList.ContainsKey(instID))
            {
                strReason = m_FileList[instID];
            }
            else if (m_isAttached)
            {
                strReason = FactoryResource.MailBody_NoInstanceFound;
            }
            else
            {
                strReason = FactoryResource.MailBody_NoAttachmentNeeded;
            }

            return string.Format(FactoryResource.MailBody_ReportInfo,reportname, strPeriod, strReason);
        }

        /// <summary>
        /// Single-instance body: the regular template followed by the info block for the first
        /// instance, always formatted as CM50.
        /// </summary>
        public string GetMailConent()
        {
            string result = string.Empty;
            result += FactoryResource.MailBody_Regular;
            result += GetReportInfoBodyByID(m_InstIDs[0], m_ReportName, m_From, m_To, TemplateVersion.CM50);
            return result;
        }

        /// <summary>
        /// Forward body: a header with the instance count and the sender, then one info block per
        /// ID. Each block uses the instance ID read back from the database, which is the same key
        /// that m_FileList uses.
        /// </summary>
        public string GetForwardConent()
        {
            string result = string.Empty;
            result = string.Format(FactoryResource.MailBody_Forward, m_InstIDs.Count, m_Issuer);
            InstanceWrapper idmgr = new InstanceWrapper(m_iConnStr);

            DateTime From; DateTime To; string name;string rpt_id;
            TemplateVersion version = TemplateVersion.CM50;
            for (int i = 0; i < m_InstIDs.Count; i++ )
            {
                // version is passed by ref, so an ID with no matching row keeps the version from
                // the previous ID. That ID's period also falls back to the default DateTime.
                GetInstanceInfo(m_InstIDs[i], out rpt_id, out name, out From, out To, ref version);
                result += GetReportInfoBodyByID(rpt_id, name, From, To, version);
            }
            return result;
        }

        /// <summary>
        /// Looks up name, period and version for an ID that may be either an instance ID or a
        /// report ID. If several rows match, the last one read wins. If none match, the out values
        /// stay empty or default.
        /// </summary>
        private void GetInstanceInfo(string id, out string rptid,out string name, out DateTime rptFrom, out DateTime rptTo,ref TemplateVersion version)
        {
            name = string.Empty;
            rptFrom = new DateTime();
            rptTo = new DateTime();
            rptid = string.Empty;
            string sqlCmd = "SELECT RPT_InstanceID, RPT_Name, RPT_DateFROM, RPT_DateTo , RPT_Version " +
            " FROM v_ReportInstance " +
            " Where RPT_InstanceID=@ID or RPT_ID=@ID ";
            SqlConnection myConn = new SqlConnection(m_iConnStr.GetConnectionString()); ;
            SqlCommand myCmd = new SqlCommand();
            myCmd.Connection = myConn;
            try
            {
                myConn.Open();
                myCmd.CommandText = sqlCmd;
                myCmd.Parameters.Add("@ID", System.Data.SqlDbType.Char, 36).Value = id;
                SqlDataReader myDataReader = myCmd.ExecuteReader();
                while (myDataReader.HasRows && myDataReader.Read())
                {
                    rptid = myDataReader.GetString(0);
                    name = myDataReader.GetString(1).Trim();
                    rptFrom = myDataReader.GetDateTime(2);
                    rptTo = myDataReader.GetDateTime(3);
                    version = (TemplateVersion) myDataReader.GetInt32(4);
                }
                myDataReader.Close();
            }
            catch (SqlException e)
            {
                m_logger.Error("Exception occurs when gather instance information", e);
                throw e;
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Removes the temporary zip after sending, if one was created. A failure is logged and
        /// rethrown to SendMail's caller.
        /// </summary>
        private void DeleteZipFile()
        {
            try
            {
                if (m_Zipfile != string.Empty && System.IO.File.Exists(m_Zipfile))
                {
                    System.IO.File.Delete(m_Zipfile);
                }
            }
            catch (Exception e)
            {
                m_logger.Error("Exception occurs when deleting zip file", e);
                throw e;
            }
        }
        private int m_Format;
        private bool m_isAttached;
        private DateTime m_From;
        private DateTime m_To;
        private string m_ReportName;
        private string m_ZipFileName =string.Empty;
        private string m_Zipfile;
        /// <summary>
        /// User IDs of every resolved recipient, including users without a mail address. This is
        /// exposed as Recipients.
        /// </summary>
        private List<string> m_RecpientList;
        private List<string> m_InstIDs;
        private bool m_isForward;
        /// <summary>
        /// User ID to mail address, filled by AddToMailList.
        /// </summary>
        private Dictionary<string, string> m_MailList;
        private List<string> m_AddedEMails;
        private string m_Issuer;
        private string m_FailReason = string.Empty;
        /// <summary>
        /// Instance ID to file name text for the mail body. It is filled only while attachments are
        /// collected.
        /// </summary>
        private Dictionary<string, string> m_FileList;
        private IConnectionString m_iConnStr;
        private string m_Subject;
        private string m_Body;
    }
}
