/*
 * Reads and writes report subscriptions in SQL Server through one SqlConnection and one SqlCommand
 * held in inherited fields, and each method sets its own command text and parameters before use.
 * Inserts and updates run a stored procedure, then store the selected entity list through
 * AdHocQuery's SelectedTreeNodeTable and the template map through TemplateWrapper. A one-time
 * insert also writes a ReportInstance through InstanceWrapper. ReloadSchedule runs for the
 * report's version only when the write reports success. Reads load the subscription row by column
 * position, then fill the entity list, the templates and, for one-time reports, the date range
 * from other sources.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
        /// <summary>
    /// CustomProfileWrapper is used to access CM Database and other data sources
    /// Also, some actions are provided here, such as Edit/Status Switch etc.
    /// </summary>
    public class CustomProfileWrapper : ProfileWrapper
    {
        /// <summary>
        /// Builds the connection from the connection-string provider and keeps the provider in
        /// m_ConnStr. The helper wrappers created later (TemplateWrapper, InstanceWrapper,
        /// SelectedTreeNodeTable) receive that provider, not this connection.
        /// </summary>
        public CustomProfileWrapper(AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString connStr)
        {
            m_ConnStr = connStr;
            m_Conn = new SqlConnection();

            m_Conn.ConnectionString = m_ConnStr.GetConnectionString();
            m_Scmd = new System.Data.SqlClient.SqlCommand();
            m_Scmd.Connection = m_Conn;

            // The virtual call resolves to the override below, so m_strPhPath is set before the
            // constructor returns.
            GetStortedFolder();
        }

        /// <summary>
        /// This constructor sets no connection string and leaves m_ConnStr unassigned, so the
        /// connection string and provider must be in place before any database method can open the
        /// connection.
        /// </summary>
        public CustomProfileWrapper()
        {
            m_Conn = new SqlConnection();

            m_Scmd = new System.Data.SqlClient.SqlCommand();
            m_Scmd.Connection = m_Conn;

            GetStortedFolder();
        }

        protected override void GetStortedFolder()
        {
            // The stored folder comes from ReportUtility's report export directory rather than
            // from anything in this object.
            m_strPhPath = ReportUtility.GetReportExportDirectory();
        }

        #region Insert Functions

        /// <summary>
        /// Insert report subscriptions for specific report version 
        /// </summary>
        /// <returns>true iff the query statement is successfully executed.</returns>
        public override bool InsertSubscription(ReportProfile report)
        {
            // Only CM50 templates are accepted, and any other version throws
            // ReportUtilityException instead of returning false. Type Onetime takes the one-time
            // path; every other type takes the schedule path.
            if (report.Version == TemplateVersion.CM50)
            {
                if (report.MyType == ReportType.Onetime)
                {
                    return InsertOnetimeSubscription(report);
                }
                else
                {
                    return InsertScheduleSubscription(report);
                }
            }
            else
            {
                throw new ReportUtilityException("Incorrect report template version. Cannot insert subscription because of incorrect report template version");
            }
        }

        /// <summary>
        /// Insert onetime report subscription for specific report version 
        /// </summary>
        /// <returns>true iff the query statement is successfully executed.</returns>
        private bool InsertOnetimeSubscription(ReportProfile report)
        {
            // A new upper-case GUID string, 36 characters to fit the Char(36) @subid parameter,
            // replaces any existing ID. This lets CopyScheduleSubscription re-insert a loaded
            // profile as a separate subscription.
            report.ID = System.Guid.NewGuid().ToString().ToUpper();
            StringBuilder sb = new StringBuilder();
            bool res = false;

            // Runs before any parameter is bound, so the values stored are those the profile holds
            // after this inherited step.
            CountDateRange(report);

            // One-time reports are submitted now, which overrides any NextSubmitTime the caller
            // had set.
            report.NextSubmitTime = DateTime.Now;
            // Arguments reach sp_RPT_InsertSubscription by position in this text. The order
            // written here, not the order the parameters are added, decides which procedure
            // parameter each value fills.
            sb.Append(" exec sp_RPT_InsertSubscription @subid, @name, @desc, @version, @create, @submit, @entity, @format, ");
            sb.Append(" @freq, @freqX, @freqopt, @useclanderday, @isatt, @recipients, @issuer, @params , @subject, @body");

            m_Scmd.CommandText = sb.ToString();
            // The command is shared, so parameters left from an earlier call are removed. Adding
            // the same parameter names again would otherwise declare each variable twice.
            m_Scmd.Parameters.Clear();
            {
                m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = report.ID;
                m_Scmd.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = report.Name;
                m_Scmd.Parameters.Add("@desc", SqlDbType.NVarChar, 256).Value = report.Description;
                m_Scmd.Parameters.Add("@version", SqlDbType.Int).Value = (int)report.Version;
                m_Scmd.Parameters.Add("@create", SqlDbType.DateTime).Value = DateTime.Now;

                if (report.NextSubmitTime == DateTime.MinValue)
                {
                    report.NextSubmitTime = DateTime.Now;
                }
                m_Scmd.Parameters.Add("@submit", SqlDbType.DateTime).Value = report.NextSubmitTime;
                // Target, the mail list and ExtensibleParameter are stored as ASCII bytes in Image
                // columns. Non-ASCII characters become '?', and a null string makes GetBytes throw
                // before any database work. ReadReportProfile decodes these columns with ASCII as
                // well.
                m_Scmd.Parameters.Add("@entity", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.Target);
                m_Scmd.Parameters.Add("@format", SqlDbType.Int).Value = report.Format;
                m_Scmd.Parameters.Add("@freq", SqlDbType.Int).Value = report.Frequency;
                m_Scmd.Parameters.Add("@freqX", SqlDbType.Int).Value = report.FrequencyEveryX;
                m_Scmd.Parameters.Add("@freqopt", SqlDbType.Int).Value = report.FrequencyOption;

                // One-time subscriptions always store 0 for the calendar-day flag, whatever
                // IsUseCalendarDay holds.
                m_Scmd.Parameters.Add("@useclanderday", SqlDbType.Int).Value = 0;

                // Flags are stored as SmallInt 1 or 0; ReadReportProfile turns only 1 back into
                // true.
                if (report.EnableAttachment)
                {
                    m_Scmd.Parameters.Add("@isatt", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    m_Scmd.Parameters.Add("@isatt", SqlDbType.SmallInt).Value = 0;
                }
                m_Scmd.Parameters.Add("@recipients", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.GetMailList());
                m_Scmd.Parameters.Add("@issuer", SqlDbType.NVarChar, 256).Value = report.Issuer;
                m_Scmd.Parameters.Add("@params", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.ExtensibleParameter);

                m_Scmd.Parameters.Add("@subject", SqlDbType.NVarChar, 256).Value = report.MailSubject;
                m_Scmd.Parameters.Add("@body", SqlDbType.NVarChar, 2048).Value = report.MailBody;
            }

            try
            {
                // The connection is opened only for the procedure call. The helper steps that
                // follow are handed m_ConnStr rather than this open connection.
                m_Conn.Open();
                m_Scmd.ExecuteNonQuery();

                InsertEntityInfoToAdhocQuery(report.ID, report.Target);

                TemplateWrapper tw = new TemplateWrapper(m_ConnStr);
                res = tw.UpdateTemplateMap(report.ID, report.Templates);

                // The instance keeps the report's From and To. For one-time reports,
                // GetReportSubscription reads the range back from tb_ReportInstance rather than
                // from the subscription row.
                ReportInstance ri = new ReportInstance(string.Empty, report.ID, report.Name, report.Issuer, report.Format, report.EnableAttachment
                    , report.From, report.To);
                InstanceWrapper iw = new InstanceWrapper(m_ConnStr);
                res = iw.InsertInstance(ri, ReportType.Onetime);
            }
            catch (Exception e)
            {
                // Every failure, SQL or not, is rethrown as a plain Exception with the original as
                // InnerException, so callers get an exception here rather than false.
                throw new Exception("Cannot insert cm5.0 onetime report subscription", e);
            }
            finally
            {
                // Closes the shared connection even when an exception is rethrown, and before
                // ReloadSchedule runs.
                m_Conn.Close();
            }

            if (res)
            {
                ReloadSchedule(report.Version);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Insert schedule report subscription for specific report version 
        /// </summary>
        /// <returns>true iff the query statement is successfully executed.</returns>
        private bool InsertScheduleSubscription(ReportProfile report)
        {
            // New ID for the same reason as the one-time path, so the insert never reuses the
            // incoming ID.
            report.ID = System.Guid.NewGuid().ToString().ToUpper();
            StringBuilder sb = new StringBuilder();
            int num = 0;
            bool res = true;

            CountDateRange(report);

            sb.Append(" exec sp_RPT_InsertSubscription @subid, @name, @desc, @version, @create, @submit, @entity, @format, ");
            // Unlike the one-time path, @iscalday here carries the profile's IsUseCalendarDay
            // value.
            sb.Append(" @freq, @freqX, @freqopt, @iscalday, @isatt, @recipients, @issuer, @params  , @subject, @body");

            m_Scmd.CommandText = sb.ToString();
            m_Scmd.Parameters.Clear();
            {
                m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = report.ID;
                m_Scmd.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = report.Name;
                m_Scmd.Parameters.Add("@desc", SqlDbType.NVarChar, 256).Value = report.Description;
                m_Scmd.Parameters.Add("@version", SqlDbType.Int).Value = (int)report.Version;
                m_Scmd.Parameters.Add("@create", SqlDbType.DateTime).Value = DateTime.Now;

                if (report.NextSubmitTime == DateTime.MinValue)
                {
                    report.NextSubmitTime = DateTime.Now;
                }
                m_Scmd.Parameters.Add("@submit", SqlDbType.DateTime).Value = report.NextSubmitTime;
                m_Scmd.Parameters.Add("@entity", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.Target);
                m_Scmd.Parameters.Add("@format", SqlDbType.Int).Value = report.Format;
                m_Scmd.Parameters.Add("@freq", SqlDbType.Int).Value = report.Frequency;
                m_Scmd.Parameters.Add("@freqX", SqlDbType.Int).Value = report.FrequencyEveryX;
                m_Scmd.Parameters.Add("@freqopt", SqlDbType.Int).Value = report.FrequencyOption;
                if (report.IsUseCalendarDay)
                {
                    m_Scmd.Parameters.Add("@iscalday", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    m_Scmd.Parameters.Add("@iscalday", SqlDbType.SmallInt).Value = 0;
                }

                if (report.EnableAttachment)
                {
                    m_Scmd.Parameters.Add("@isatt", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    m_Scmd.Parameters.Add("@isatt", SqlDbType.SmallInt).Value = 0;
                }
                m_Scmd.Parameters.Add("@recipients", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.GetMailList());
                m_Scmd.Parameters.Add("@issuer", SqlDbType.NVarChar, 256).Value = report.Issuer;
                m_Scmd.Parameters.Add("@params", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.ExtensibleParameter);

                m_Scmd.Parameters.Add("@subject", SqlDbType.NVarChar, 256).Value = report.MailSubject;
                m_Scmd.Parameters.Add("@body", SqlDbType.NVarChar, 2048).Value = report.MailBody;
            }

            try
            {
                m_Conn.Open();
                // num is the rows-affected count returned for the procedure call. A value of 0, or
                // -1 when the procedure turns NOCOUNT on, counts as failure below.
                num = m_Scmd.ExecuteNonQuery();

                InsertEntityInfoToAdhocQuery(report.ID, report.Target);

                TemplateWrapper tw = new TemplateWrapper(m_ConnStr);
                res = tw.UpdateTemplateMap(report.ID, report.Templates);
            }
            catch (Exception e)
            {
                throw new Exception("Cannot insert cm5.0 schedule report subscription", e);
            }
            finally
            {
                m_Conn.Close();
            }

            // Success needs a positive row count and a true template-map result. For example, num
            // = 1 with res = false returns false and skips ReloadSchedule, though the subscription
            // row was already written.
            if (res && num > 0)
            {
                ReloadSchedule(report.Version);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the schedule subscription, renames it through GetNewSubscriptionName, sets the new
        /// issuer and inserts it again. InsertSubscription assigns a fresh ID, so the source row
        /// stays as it was. An empty Name means nothing was found. The out name is set before the
        /// insert, so it is returned even when the insert yields false.
        /// </summary>
        public override bool CopyScheduleSubscription(string reportID, TemplateVersion version, string newIssuer, out string name)
        {
            name = string.Empty;
            ReportProfile sol = GetReportSubscription(reportID, version, ReportType.Schedule);
            if (sol.Name == string.Empty)
                return false;
            sol.Name = GetNewSubscriptionName(sol.Name, version);
            name = sol.Name;
            sol.Issuer = newIssuer;
            return InsertSubscription(sol);
        }
        #endregion

        #region Edit Functions

        /// <summary>
        /// UpdateSubscription(ReportProfile report) is used to update a schedule report subscription.
        /// </summary>
        /// <returns>true iff the query statement is successfully executed.</returns>
        public override bool UpdateSubscription(ReportProfile report)
        {
            // Only CM50 schedule subscriptions are updated. One-time reports and other versions
            // return false without touching the database.
            if (report.Version == TemplateVersion.CM50 && report.MyType == ReportType.Schedule)
            {
                return UpdateScheduleCustomProfile(report, report.Issuer);
            }

            return false;
        }

        /// <summary>
        /// UpdateScheduleCustomProfile(ReportProfile report) is used to update new report settings.
        /// </summary>
        /// <returns>true iff the query statement is successfully executed.</returns>
        private bool UpdateScheduleCustomProfile(ReportProfile report, string issuer)
        {
            StringBuilder sb = new StringBuilder();
            int num = 0;
            bool res = true;

            CountDateRange(report);

            // The update call passes no creation time and puts @param before @issuer, unlike the
            // insert. Values still bind by position in this text.
            sb.Append(" exec sp_RPT_UpdateSubscription   @subid, @name, @desc, @submit, @entity, @format,  ");
            sb.Append(" @freq, @freqX, @freqopt, @iscalday, @isatt,  @recipients,  @param, @issuer, @subject, @body");
            m_Scmd.CommandText = sb.ToString();
            m_Scmd.Parameters.Clear();
            {
                m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = report.ID;
                m_Scmd.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = report.Name;
                m_Scmd.Parameters.Add("@desc", SqlDbType.NVarChar, 256).Value = report.Description;
                m_Scmd.Parameters.Add("@version", SqlDbType.Int).Value = (int)report.Version;
                if (report.NextSubmitTime == DateTime.MinValue)
                {
                    report.NextSubmitTime = DateTime.Now;
                }
                m_Scmd.Parameters.Add("@submit", SqlDbType.DateTime).Value = report.NextSubmitTime;
                m_Scmd.Parameters.Add("@entity", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.Target);
                m_Scmd.Parameters.Add("@format", SqlDbType.Int).Value = report.Format;
                m_Scmd.Parameters.Add("@freq", SqlDbType.Int).Value = report.Frequency;
                m_Scmd.Parameters.Add("@freqX", SqlDbType.Int).Value = report.FrequencyEveryX;
                m_Scmd.Parameters.Add("@freqopt", SqlDbType.Int).Value = report.FrequencyOption;
                if (report.IsUseCalendarDay)
                {
                    m_Scmd.Parameters.Add("@iscalday", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    m_Scmd.Parameters.Add("@iscalday", SqlDbType.SmallInt).Value = 0;
                }
                if (report.EnableAttachment)
                {
                    m_Scmd.Parameters.Add("@isatt", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    m_Scmd.Parameters.Add("@isatt", SqlDbType.SmallInt).Value = 0;
                }

                m_Scmd.Parameters.Add("@recipients", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.GetMailList());
                m_Scmd.Parameters.Add("@param", SqlDbType.Image).Value = Encoding.ASCII.GetBytes(report.ExtensibleParameter);
                m_Scmd.Parameters.Add("@issuer", SqlDbType.NVarChar, 256).Value = report.Issuer;

                m_Scmd.Parameters.Add("@subject", SqlDbType.NVarChar, 256).Value = report.MailSubject;
                m_Scmd.Parameters.Add("@body", SqlDbType.NVarChar, 2048).Value = report.MailBody;
            }

            try
            {
                m_Conn.Open();
                num = m_Scmd.ExecuteNonQuery();

                // Replaces, by reference key, the entity list that the insert stored under the
                // same subscription ID.
                UpdateEntityInfoToAdhocQuery(report.ID, report.Target);

                TemplateWrapper tw = new TemplateWrapper(m_ConnStr);
                res = tw.UpdateTemplateMap(report.ID, report.Templates);
            }
            catch (SqlException e)
            {
                throw new Exception("Cannot update CM5.0 schedule subscription", e);
            }
            finally
            {
                m_Conn.Close();
            }

            if (res && num > 0)
            {
                ReloadSchedule(report.Version);
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion Edit Functions

        #region Inner Function

        private void GetIPInfo(string param, ref ReportProfile report)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            if (param == string.Empty)
                return;

            doc.LoadXml(param);
            System.Xml.XmlNode target = doc.SelectSingleNode("/Parameters/IPRange");
            report.IPType = int.Parse(target.Attributes["type"].Value);
            System.Xml.XmlNodeList chelist = target.ChildNodes;
            report.IPField1 = chelist[0].InnerXml;
            report.IPField2 = chelist[1].InnerXml;
        }

        private string GetParamDoc(int type, string ipFrom, string ipEnd)
        {
            string strvalue = "<Params><IPRange type=\"" + type.ToString() + "\" ><IP1>" + ipFrom + "</IP1><IP2>" + ipEnd + "</IP2></IPRange></Params>";
            return strvalue;
        }

        /// <summary>
        /// GetReportSubscription(string id, TemplateVersion version, ReportType type) is used to 
        /// get report profile by specific report id.
        /// </summary>
        /// <returns>return an empty profile if the report is not found.</returns>
        public override ReportProfile GetReportSubscription(string id, TemplateVersion version, ReportType type)
        {
            // MyType is set before the query, so a miss still returns a non-null profile with the
            // requested type and default fields.
            ReportProfile ret = new ReportProfile();
            ret.MyType = type;

            StringBuilder sb = new StringBuilder();
            // RPT_Frequency 0 marks one-time subscriptions and any nonzero value marks a schedule,
            // so asking with the wrong type finds no row.
            if (type == ReportType.Onetime)
            {
                sb.Append(" Select * from tb_ReportSubscriptionTask ");
                sb.Append(" where RPT_SubscriptionID=@id AND ");
                sb.Append(" RPT_Frequency = 0 ");
            }
            else
            {
                sb.Append(" Select * from tb_ReportSubscriptionTask ");
                sb.Append(" where RPT_SubscriptionID=@id AND ");
                sb.Append(" RPT_Frequency  <> 0 ");
            }


            try
            {
                // The connection stays open through ReadReportProfile and SetDataRange, which
                // reuses the same command. ReadReportProfile closes its reader first, because a
                // connection without MARS allows only one open reader.
                m_Conn.Open();
                m_Scmd.Parameters.Clear();
                m_Scmd.Parameters.Add("@id", SqlDbType.Char, 36).Value = id;

                m_Scmd.CommandText = sb.ToString();
                SqlDataReader reader = m_Scmd.ExecuteReader();
                // Only the first matching row is read; no match leaves the profile at its
                // defaults.
                if (reader.Read() && reader.HasRows)
                {
                    TemplateWrapper tw = new TemplateWrapper(m_ConnStr);

                    ReadReportProfile(ret, reader);
                    // Set report params from other data sources 
                    ret.Target = GetEntityInfoFromAdhocQuery(ret.ID);
                    
                    // The template list is looked up by the requested id, not by the ID read from
                    // the row.
                    ret.Templates = tw.GetCustomTemplateBySubscription(id);
                    if (ret.MyType == ReportType.Onetime)
                    {
                        SetDataRange(ret, id);
                    }

                }
            }
            catch (SqlException e)
            {
                throw new Exception("Cannot query report profile from DB.", e);
            }
            catch (Exception e)
            {
                throw new Exception("Error occurs when query report profile", e);
            }
            finally
            {
                // The check covers the case where Open itself threw and the connection never
                // opened.
                if (m_Conn.State == ConnectionState.Open)
                {
                    m_Conn.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps columns by ordinal from a Select *, so the table's column order must match these
        /// positions. Nullable columns are tested by comparing the value's string to empty, since
        /// DBNull's ToString gives an empty string. Columns read without that test (0, 1, 2, 7 to
        /// 12, 14 and 15) must hold values, or the typed getters throw.
        /// </summary>
        private void ReadReportProfile(ReportProfile report, SqlDataReader reader)
        {
            try
            {
                if (reader.HasRows)
                {
                    // Set report profile from adhoc query database
                    report.ID = reader.GetString(0);
                    report.Name = reader.GetString(1).Trim();
                    if (reader[20].ToString() != "")
                    {
                        report.Description = reader.GetString(20).Trim();
                    }
                    report.Version = (TemplateVersion)reader.GetInt32(2);
                    if (reader[3].ToString() != "")
                    {
                        report.CreatedTime = reader.GetDateTime(3);
                    }
                    if (reader[4].ToString() != "")
                    {
                        report.LastSubmittedTime = reader.GetDateTime(4);
                    }
                    if (reader[5].ToString() != "")
                    {
                        report.NextSubmitTime = reader.GetDateTime(5);
                    }
                    if (reader[6].ToString() != "")
                    {
                        // The Image bytes are decoded with ASCII, mirroring how the insert and
                        // update encoded them.
                        Byte[] byteFields = reader.GetSqlBytes(6).Buffer;
                        report.Target = System.Text.Encoding.ASCII.GetString(byteFields);
                    }
                    report.Format = reader.GetInt32(7);
                    report.Frequency = reader.GetInt32(8);
                    report.FrequencyEveryX = reader.GetInt32(9);
                    report.FrequencyOption = reader.GetInt32(10);
                    // Only 1 maps to true; any other stored value gives false.
                    if (reader.GetInt16(11) == 1)
                    {
                        report.IsUseCalendarDay = true;
                    }
                    else
                    {
                        report.IsUseCalendarDay = false;
                    }
                    if (reader.GetInt16(12) == 1)
                    {
                        report.EnableAttachment = true;
                    }
                    else
                    {
                        report.EnableAttachment = false;
                    }
                    if (reader[13].ToString() != "")
                    {
                        string str;
                        Byte[] byteFields = reader.GetSqlBytes(13).Buffer;
                        str = System.Text.Encoding.ASCII.GetString(byteFields);
                        report.SetMaillist(ref str);
                    }
                    report.Issuer = reader.GetString(14);
                    // The stored status is inverted here: 0 means stopped, and any other value
                    // means active.
                    if (reader.GetInt16(15) == 0)
                    {
                        report.IsStop = true;
                    }
                    else
                    {
                        report.IsStop = false;
                    }
                    if (reader[22].ToString() != "")
                    {
                        report.MailSubject = reader.GetString(22).Trim();
                    }
                    if (reader[23].ToString() != "")
                    {
                        report.MailBody = reader.GetString(23).Trim();
                    }
                    if (reader[16].ToString() != "")
                    {
                        Byte[] byteFields = reader.GetSqlBytes(16).Buffer;
                        report.ExtensibleParameter = System.Text.Encoding.ASCII.GetString(byteFields);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Cannot read report profile", e);
            }
            finally
            {
                // Closes the reader even on success, which frees the connection for SetDataRange's
                // query in GetReportSubscription.
                if (!reader.IsClosed)
                    reader.Close();
            }
        }

        private void InsertEntityInfoToAdhocQuery(string subscriptionid, string nodelist)
        {
            // The three helpers below all key the AdHocQuery entity list by subscription ID and
            // pass m_ConnStr, not this object's connection.
            AdHocQuery.SelectedTreeNodeTable.Insert(nodelist, subscriptionid, m_ConnStr);
        }

        private void UpdateEntityInfoToAdhocQuery(string subscriptionid, string nodelist)
        {
            AdHocQuery.SelectedTreeNodeTable.UpdateByRefKey(nodelist, subscriptionid, m_ConnStr);
        }

        private string GetEntityInfoFromAdhocQuery(string subscriptionid)
        {
            return AdHocQuery.SelectedTreeNodeTable.GetSelectedTreeNodeListByReferenceKey(subscriptionid, m_ConnStr);
        }

        /// <summary>
        /// Runs on the connection GetReportSubscription already opened and neither opens nor closes
        /// it. Each returned row overwrites From and To, so with several instance rows the last one
        /// read wins. With none, the profile keeps its earlier values.
        /// </summary>
        private void SetDataRange(ReportProfile report, string subid)
        {
            try
            {
                m_Scmd.CommandText = "Select RPT_DateFrom, RPT_DateTo from tb_ReportInstance Where RPT_SubscriptionID= @subid";
                m_Scmd.Parameters.Clear();
                m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = subid;
                SqlDataReader reader = m_Scmd.ExecuteReader();

                while (reader.HasRows && reader.Read())
                {
                    report.From = reader.GetDateTime(0);
                    report.To = reader.GetDateTime(1);
                }

                if (!reader.IsClosed)
                    reader.Close();
            }
            catch (SqlException e)
            {
                // Only SqlException is wrapped; any other exception reaches
                // GetReportSubscription's general catch.
                throw new Exception("Get date range fail!!", e);
            }
        }
        #endregion
        
        /// <summary>
        /// Switch the status of a report. Set next schedule time when switch on the report.
        /// </summary>
        public override bool SwitchStatus(ReportProfile report, ProfileStatus status)
        {
            // On enable, the stored schedule profile is reloaded. If its NextSubmitTime is earlier
            // than now, ResetNextGenerationTime is applied to that reloaded profile before the
            // base switch. Disabling goes straight to the base method.
            if (status == ProfileStatus.Enable)
            {
                ReportProfile profile = GetReportSubscription(report.ID, report.Version, ReportType.Schedule);
                if (profile.NextSubmitTime.CompareTo(DateTime.Now) < 0)
                {
                    ResetNextGenerationTime(profile);
                }
            }
            return base.SwitchStatus(report, status);
        }
    }
}
