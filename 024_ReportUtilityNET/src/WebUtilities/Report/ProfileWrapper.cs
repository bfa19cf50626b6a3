/*
 * Stores, deletes and renames report subscriptions in SQL Server, reads recipient lists, and works
 * out when a subscription should next run. Insert, update, fetch and copy are virtual and do
 * nothing useful in this base class, so derived types supply them. One shared connection and
 * command, built in the constructor, are opened and closed inside each method that uses them; the
 * recipient-list methods open their own connection instead. After a delete or a status change,
 * ReloadSchedule looks up a processor port and tells the report server over IPC to reload its
 * schedules. The date helpers write From, To and NextSubmitTime straight into the ReportProfile
 * they are given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.DB;

using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Base class for subscription storage; derived classes override the virtual members and
    /// GetStortedFolder to add the real persistence.
    /// </summary>
    public class ProfileWrapper
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ProfileWrapper));
        /// <summary>
        /// Connection source given to the first constructor; the parameterless constructor leaves
        /// it unset.
        /// </summary>
        protected IConnectionString m_ConnStr;
        /// <summary>
        /// The connection and command are shared by every method that uses them, so each use clears
        /// the command's parameters first and closes the connection in a finally block.
        /// </summary>
        protected SqlConnection m_Conn;
        protected SqlCommand m_Scmd;

        protected String message;

        /// <summary>
        /// store physical path of reports folder data
        /// </summary>
        protected String m_strPhPath;

        /// <summary>
        /// Init log4net
        /// </summary>
        private void InitLog4net()
        {
            // Reads the log4net XML configuration from the file path that
            // ReportUtility.GetLoggerLocation returns; only the connection-string constructor
            // calls this.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(ReportUtility.GetLoggerLocation()));
        }

        #region Contructor
        /// <summary>
        /// Configures logging, wires the command to a connection built from connStr, then runs the
        /// GetStortedFolder hook last so an override can already use the connection. Because the
        /// hook is virtual and called here, an override runs before the derived class's own
        /// constructor body.
        /// </summary>
        public ProfileWrapper(IConnectionString connStr)
        {
            InitLog4net();
            m_ConnStr = connStr;
            m_Conn = new SqlConnection();
            m_Conn.ConnectionString = m_ConnStr.GetConnectionString();
            m_Scmd = new SqlCommand();
            m_Scmd.Connection = m_Conn;
            GetStortedFolder();
        }

        /// <summary>
        /// Builds the connection and command but gives the connection no connection string and
        /// skips logging setup and GetStortedFolder. Methods that open m_Conn need a connection
        /// string assigned before they run.
        /// </summary>
        public ProfileWrapper()
        {
            m_Conn = new SqlConnection();
            m_Scmd = new SqlCommand();
            m_Scmd.Connection = m_Conn;
        }
        #endregion

        /// <summary>
        /// Get physcial path of report data strored folder
        /// </summary>
        protected virtual void GetStortedFolder()
        {
        }

        /// <summary>
        /// Insert a subscription.						
        /// </summary>
        /// <param name="report">mail information..</param>
        /// <returns>1 or 0.</returns>
        public virtual bool InsertSubscription(ReportProfile report)
        {
            // Base behaviour: nothing is stored and false is returned.
            return false;
        }

        /// <summary>
        /// Update subscription.						
        /// </summary>
        /// <param name="report">mail information.</param>
        /// <returns>1 or 0</returns>
        public virtual bool UpdateSubscription(ReportProfile report)
        {
            // Base behaviour: nothing is written and false is returned; ResetNextGenerationTime
            // relies on an override of this to save its result.
            return false;

        }

        /// <summary>
        /// Select a subscription from DB
        /// </summary>
        /// <param name="id">Subscription's ID</param>
        /// <returns>Subscription</returns>
        public virtual ReportProfile GetReportSubscription(String id, TemplateVersion version, ReportType type)
        {
            // Makes no database call; the profile carries only the ID, version and type passed in.
            ReportProfile ret = new ReportProfile();
            ret.ID = id;
            ret.Version = version;
            ret.MyType = type;
            return ret;
        }

        /// <summary>
        /// Delete a subscription with instances
        /// </summary>
        /// <param name="subID"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public bool DeleteSubscription(string subid, TemplateVersion version, out String strSubName)
        {
            // Sets the out value first so it holds an empty name on every return path, including
            // the early false.
            strSubName = "";
            // An empty id returns false before any database work.
            if (subid == "")
            {
                return false;
            }

            try
            {
                m_Conn.Open();

                // The procedure returns one row per instance of the subscription: column 0 is the
                // instance ID and column 1 is the subscription name, as read below.
                m_Scmd.CommandText = "exec sp_RPT_DeleteSubscription " +
                                     "@id " +
                                     ", @version";
                m_Scmd.Parameters.Clear();
                m_Scmd.Parameters.Add("@id", SqlDbType.Char, 36).Value = subid;
                m_Scmd.Parameters.Add("@version", SqlDbType.Int, 36).Value = (int)version;
                SqlDataReader calledorReader = m_Scmd.ExecuteReader();

                // For CM50 subscriptions the tree-node rows keyed by the subscription ID are
                // removed too, using the connection string rather than m_Conn.
                if (version == TemplateVersion.CM50)
                {
                    AdHocQuery.SelectedTreeNodeTable.DeleteByReferenceKey(subid, m_ConnStr);
                }

                // Each row's instance is deleted through its own InstanceWrapper. strSubName ends
                // up holding the name from the last row and stays empty when no rows come back.
                while (calledorReader.HasRows && calledorReader.Read())
                {
                    InstanceWrapper instance = new InstanceWrapper(m_ConnStr);
                    String instanceID = string.Empty;
                    instanceID = calledorReader.GetString(0);
                    strSubName = calledorReader.GetString(1);
                    instance.DeleteReportInstance(instanceID, version);
                }

                // Schedules are reloaded only after all instances are gone, so the scheduler sees
                // the subscription removed.
                ReloadSchedule(version);
            }
            catch (SqlException e)
            {
                // SqlException is caught first because it also derives from Exception; database
                // failures get this message.
                throw new Exception("Cannot delete subscription from DB", e);
            }
            catch (Exception e)
            {
                // Other failures are told apart by their message text: one containing "IPC" is
                // reported as a schedule-reload failure.
                if (e.Message.Contains("IPC"))
                {
                    throw new Exception("Cannot reload schedule due to IPC error or IPC doesn't work", e);
                }
                else
                {
                    throw new Exception("Error occurs!!", e);
                }
            }
            finally
            {
                // Closes only when open, since Open itself may have been what failed.
                if (m_Conn.State == ConnectionState.Open)
                {
                    m_Conn.Close();
                }
            }
            // True means the call finished without an exception, even if the procedure returned no
            // rows.
            return true;
        }

        /// <summary>
        /// Appends user names from sp_RPT_RecipientList with type 1 to the caller's list, leaving
        /// any existing entries in place. It opens its own connection from "db_CMConnectionString",
        /// so it does not depend on m_Conn or on which constructor was used.
        /// </summary>
        public void GetAllUsers(ref List<string> list)
        {
            WebConnectionStrings connstr = new WebConnectionStrings("db_CMConnectionString");
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connstr.GetConnectionString();

            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                conn.Open();

                cmd.CommandText = "exec sp_RPT_RecipientList @type";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = 1;
                SqlDataReader calledorReader = cmd.ExecuteReader();

                while (calledorReader.HasRows && calledorReader.Read())
                {
                    // Empty names are skipped.
                    if (calledorReader.GetString(0) != string.Empty)
                    {
                        list.Add(calledorReader.GetString(0));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed Open, is wrapped with this message.
                throw new Exception("Cannot get user list", e);
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Same query as GetAllUsers but with type 2, which returns groups.
        /// </summary>
        public void GetAllGroup(ref List<string> list)
        {
            WebConnectionStrings connstr = new WebConnectionStrings("db_CMConnectionString");
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connstr.GetConnectionString();

            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                conn.Open();

                cmd.CommandText = "exec sp_RPT_RecipientList @type";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@type", SqlDbType.Int).Value = 2;
                SqlDataReader calledorReader = cmd.ExecuteReader();

                while (calledorReader.HasRows && calledorReader.Read())
                {
                    string data = calledorReader.GetString(0);
                    if (data != string.Empty)
                    {
                        // Removes every "(G)" marker from the name, for example "Sales(G)" becomes
                        // "Sales".
                        list.Add(data.Replace("(G)", ""));
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Cannot get group list", e);
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// A Frequency of 0 means a one-time report, which gets a From/To range; any other value is
        /// treated as a schedule and only its NextSubmitTime is adjusted.
        /// </summary>
        protected void CountDateRange(ReportProfile aReport)
        {
            if (aReport.Frequency == 0)// onetime
            {
                SetOnetimeDataRange(aReport);
            }
            else // schedule
            {
                SetScheduleSubmitTime(aReport);
            }
        }

        /// <summary>
        /// Set date range of execution step
        /// </summary>
        /// <param name="report"></param>
        private void SetOnetimeDataRange(ReportProfile report)
        {
            DateTime now = DateTime.Now;
            // The current time cut down to whole minutes; at 14:37:52 this gives 14:37:00.
            DateTime tmp = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);

            switch (report.FrequencyOption)
            {
                case (int)OnetimePeriodType.AllDays:
                    // All data: From is the fixed start 1900-01-01 and To is the current minute.
                    report.From = new DateTime(1900, 1, 1);
                    report.To = tmp;
                    break;

                case (int)OnetimePeriodType.FullHours:
                    report.To = tmp;
                    // Exactly 24 hours ending at the current minute; at 14:37:52, From is 14:37:00
                    // the day before.
                    report.From = report.To.AddDays(-1);
                    break;

                case (int)OnetimePeriodType.Today:
                    // Today from midnight to 23:59:59.999, which is one millisecond before the
                    // next midnight.
                    report.From = DateTime.Today;
                    report.To = DateTime.Today;
                    report.To = report.To.AddDays(1);
                    report.To = report.To.AddMilliseconds(-1);
                    break;

                case (int)OnetimePeriodType.AWeek:
                    report.From = DateTime.Today;
                    // From is midnight seven days ago while To is the current minute, so the range
                    // is a little over seven whole days; the two-week and month cases work the
                    // same way with 14 and 30 days.
                    report.From = report.From.AddDays(-7);
                    report.To = tmp;
                    break;

                case (int)OnetimePeriodType.TwoWeeks:
                    report.From = DateTime.Today;
                    report.From = report.From.AddDays(-14);
                    report.To = tmp;
                    break;

                case (int)OnetimePeriodType.AMonth:
                    report.From = DateTime.Today;
                    report.From = report.From.AddDays(-30);
                    report.To = tmp;
                    break;

                case (int)OnetimePeriodType.Custom:
                    // Custom and unknown options leave From and To exactly as the caller set them.
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Set first genaration time if remain part correct.
        /// </summary>
        /// <param name="report"></param>
        private void SetScheduleSubmitTime(ReportProfile report)
        {
            DateTime now = DateTime.Now;
            DateTime tmp = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);

            // An unset time (DateTime.MinValue) is left as it is.
            if (report.NextSubmitTime == DateTime.MinValue)
            {
                return;
            }

            if (report.Frequency == (int)ScheduleType.Daily)
            {
                m_logger.DebugFormat("ScheduleType:Daily, NextSubmitTime = {0}, now = {1}", 
                    report.NextSubmitTime.ToString(),
                    tmp.ToString());

                // If the stored time is still ahead of the current minute, it is only cut to whole
                // minutes.
                if (report.NextSubmitTime.CompareTo(tmp) > 0)
                {
                    m_logger.Debug("Immediately[Yes]");
                    report.NextSubmitTime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, report.NextSubmitTime.Day, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                }
                else
                {
                    m_logger.Debug("Immediately[No]");
                    // Otherwise it moves to today at the stored hour and minute, then forward
                    // FrequencyEveryX days; at 10:00 with a stored 09:00 and every 2 days, the
                    // result is 09:00 two days from today.
                    report.NextSubmitTime = new DateTime(tmp.Year, tmp.Month, tmp.Day, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                    report.NextSubmitTime = report.NextSubmitTime.AddDays(report.FrequencyEveryX);
                }

                m_logger.DebugFormat("ScheduleType:Daily, Final NextSubmitTime = {0}", 
                    report.NextSubmitTime.ToString());
            }
            else if (report.Frequency == (int)ScheduleType.Weekly)
            {
                // A past time moves to today at its stored hour and minute; a future time keeps
                // its date.
                if (report.NextSubmitTime.CompareTo(tmp) < 0)
                {
                    report.NextSubmitTime = new DateTime(tmp.Year, tmp.Month, tmp.Day, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                }
                else
                {
                    report.NextSubmitTime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, report.NextSubmitTime.Day, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                }

                int weekofday = Convert.ToInt32(report.FrequencyOption);
                // FrequencyOption holds the target DayOfWeek number, where Sunday is 0. Adding 7
                // before the modulo keeps the result in 0 to 6: for a target of Monday (1) and a
                // current Thursday (4), (7 + 1 - 4) % 7 = 4 days forward. A result of 0 keeps the
                // same date.
                int DifferNum = (7 + (weekofday - (int)report.NextSubmitTime.DayOfWeek)) % 7;

                report.NextSubmitTime = report.NextSubmitTime.AddDays(DifferNum);
            }
            else if (report.Frequency == (int)ScheduleType.Monthly)
            {
                // If the stored time has passed, its date becomes today and its hour and minute
                // are kept.
                if (tmp.CompareTo(report.NextSubmitTime) > 0)
                {
                    report.NextSubmitTime = new DateTime(tmp.Year, tmp.Month, tmp.Day, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                }

                if (report.FrequencyOption == (int)MonthlyType.FirstDay || report.FrequencyOption == (int)MonthlyType.MidDay)
                {
                    // For FirstDay and MidDay the option value itself is used as the day of the
                    // month, so the time is rebuilt on that day of the stored month.
                    DateTime tmpnextsubmittime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, report.FrequencyOption, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);

                    // If the stored time is already past that day, the next month's occurrence is
                    // used; for example, day 20 with a target of day 15 gives day 15 of the
                    // following month.
                    if (report.NextSubmitTime.CompareTo(tmpnextsubmittime) > 0)
                    {
                        report.NextSubmitTime = tmpnextsubmittime.AddMonths(1);
                    }
                    else
                    {
                        report.NextSubmitTime = tmpnextsubmittime;
                    }

                    // A final check against the current minute moves it one more month if it is
                    // still behind.
                    if (tmp.CompareTo(report.NextSubmitTime) > 0)
                    {
                        report.NextSubmitTime = report.NextSubmitTime.AddMonths(1);
                    }
                }
                else if (report.FrequencyOption == (int)MonthlyType.LastDay)
                {
                    // Built from the current month's last day, not the stored month's, at the
                    // stored hour and minute.
                    DateTime tmpnextsubmittime = new DateTime(tmp.Year, tmp.Month, DateTime.DaysInMonth(tmp.Year, tmp.Month), report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                    if (report.NextSubmitTime.CompareTo(tmpnextsubmittime) > 0)
                    {
                        tmpnextsubmittime = tmpnextsubmittime.AddMonths(1);
                        // The last day is computed again after AddMonths, because adding a month
                        // to day 30 of a 30-day month gives day 30, not 31.
                        report.NextSubmitTime = new DateTime(tmpnextsubmittime.Year, tmpnextsubmittime.Month, DateTime.DaysInMonth(tmpnextsubmittime.Year, tmpnextsubmittime.Month), tmpnextsubmittime.Hour, tmpnextsubmittime.Minute, 0);
                    }
                    else
                    {
                        report.NextSubmitTime = tmpnextsubmittime;
                    }
                    if (report.NextSubmitTime.CompareTo(tmp) < 0)
                    {
                        report.NextSubmitTime = report.NextSubmitTime.AddMonths(1);
                        report.NextSubmitTime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, DateTime.DaysInMonth(report.NextSubmitTime.Year, report.NextSubmitTime.Month), report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                    }
                }
                else
                {
                    // Any other option is a day number, clamped by GetMonthlyDate to the length of
                    // the month; it uses the same roll-forward steps as the FirstDay and MidDay
                    // branch.
                    DateTime tmpnextsubmittime = GetMonthlyDate(report.NextSubmitTime, 0, report.FrequencyOption);
                    if (report.NextSubmitTime.CompareTo(tmpnextsubmittime) > 0)
                    {
                        report.NextSubmitTime = GetMonthlyDate(tmpnextsubmittime, 1, report.FrequencyOption);
                    }
                    else
                    {
                        report.NextSubmitTime = tmpnextsubmittime;
                    }
                    if (tmp.CompareTo(report.NextSubmitTime) > 0)
                    {
                        report.NextSubmitTime = GetMonthlyDate(report.NextSubmitTime, 1, report.FrequencyOption);
                    }
                }
            }
        }

        #region Copy Subscription
        public virtual bool CopyScheduleSubscription(string reportID, TemplateVersion version, string newIssuer, out string name)
        {
            name = string.Empty;
            // Base behaviour: no copy is made, the name is empty and false is returned.
            return false;
        }

        /// <summary>
        /// Tries candidate names in turn until none exists in v_ReportSchedule for this version.
        /// The first try uses the CopyOf1 resource format with the name; later tries use CopyOf2
        /// with a counter 1, 2, 3 followed by the name. The connection stays open for the whole
        /// loop.
        /// </summary>
        protected string GetNewSubscriptionName(string name, TemplateVersion version)
        {
            string str = string.Empty;

            // replace the new reportName with 'Copy of ' at first.
            int i = 0;
            try
            {
                m_Conn.Open();
                while (true)
                {
                    if (i == 0)
                    {
                        str = string.Format(UtilityRes.CopyOf1, name);
                    }
                    else
                    {
                        // This subscription <Name> copy (1) 
                        str = string.Format(UtilityRes.CopyOf2, i.ToString(), name);
                    }
                    m_Scmd.Parameters.Clear();
                    m_Scmd.CommandText = " Select count(*)  from v_ReportSchedule " +
                                         " where ReportName =@name AND RPT_Version=@version";
                    m_Scmd.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = str;
                    m_Scmd.Parameters.Add("@version", SqlDbType.Int).Value = (int)version;
                    SqlDataReader sqlDR = m_Scmd.ExecuteReader();
                    int iRowCount = 0;
                    if (sqlDR.HasRows && sqlDR.Read())
                    {
                        iRowCount = sqlDR.GetInt32(0);
                        // The reader must be closed before the next ExecuteReader on the same
                        // connection, because a connection allows only one open reader unless
                        // configured otherwise.
                        sqlDR.Close();
                    }
                    // A count of zero, or no row at all, means the candidate name is free.
                    if (iRowCount == 0)
                    {
                        break;
                    }
                    i++;
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is wrapped, into ReportUtilityException with the original
                // message; other exceptions pass up unchanged.
                throw new ReportUtilityException(String.Format("Looking for new name of  subscription [{0}], LooException msg; {1}", name, e.Message));
            }
            finally
            {
                if (m_Conn.State == ConnectionState.Open)
                {
                    m_Conn.Close();
                }
            }
            return str;
        }
        #endregion

        /// <summary>
        /// Splits a semicolon-separated recipient string into comma-separated groups and users and
        /// appends them to what groups and users already hold. For example, "(G)Sales;bob;;" gives
        /// groups "Sales" and users "bob". Empty entries are skipped, and input is not changed.
        /// </summary>
        protected void AnalysisMaillist(ref string input, ref string groups, ref string users)
        {
            string[] data = input.Split(';');
            string mark = "(G)";

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == string.Empty)
                {
                    continue;
                }
                if (data[i].Contains(mark))
                {
                    // For an entry containing the marker, the first three characters (the length
                    // of "(G)") are dropped.
                    groups += data[i].Substring(mark.Length) + ",";
                }
                else
                {
                    users += data[i] + ",";
                }
            }

            // Removes the trailing comma left by the last appended entry.
            groups = groups.TrimEnd(new char[] { ',' });
            users = users.TrimEnd(new char[] { ',' });
        }

        protected int ReloadSchedule(TemplateVersion version)
        {
            WebConnectionStrings connStr = new WebConnectionStrings("db_CMConnectionString");

            // find processor port number
            ProcessInfoTable pInfo = ProcessInfoTable.GetProcessInfoTable(connStr);
            // The port of the "ID_CMD_PROCESSOR" process, read from the process-info table through
            // "db_CMConnectionString".
            int port = pInfo.ProcessesInfo["ID_CMD_PROCESSOR"].Port;

            // call the reld function
            IPC.CALLEDORReportServerIPC ipc = new IPC.CALLEDORReportServerIPC();
            // A version value of 0 or CM30 reloads the old schedule format; every other version
            // reloads the new one. The integer from the IPC call is returned, and the callers in
            // this class ignore it.
            if ((int)version == 0 || version == TemplateVersion.CM30)
            {
                return ipc.ReloadOldReportSchedule(port);
            }
            else
            {
                return ipc.ReloadNewReportSchedule(port);
            }
        }

        private static DateTime GetMonthlyDate(DateTime baseTime, int monthsToAdd, int day)
        {
            // Anchoring on day 1 before adding months means AddMonths never clips the day, so the
            // day can be chosen afterwards.
            DateTime month = new DateTime(baseTime.Year, baseTime.Month, 1).AddMonths(monthsToAdd);
            // The day is capped at the month's length, so day 31 in a 30-day month becomes the
            // 30th. The hour and minute come from baseTime and seconds are set to zero.
            return new DateTime(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)), baseTime.Hour, baseTime.Minute, 0);
        }

        /// <summary>
        /// Used by modify or copy profile including immediately 
        /// </summary>
        protected void ResetNextGenerationTime(ReportProfile report)
        {
            DateTime now = DateTime.Now;

            // 1. Calculate how many days along from next generation time to today.
            TimeSpan t = now.Subtract(report.NextSubmitTime);
            // Whole days from NextSubmitTime to now, truncated toward zero; the value is negative
            // when the next run is still in the future.
            int iDays = (int)(t.TotalDays / 1.0);
            int jDays;
            switch (report.Frequency)
            {
                case (int)ScheduleType.Daily:
                    jDays = report.FrequencyEveryX;
                    if (now.CompareTo(report.NextSubmitTime) > 0)
                    {
                        // Moves forward by the smallest whole number of periods that is greater
                        // than the elapsed days; with 5 days elapsed and a period of 2 days, that
                        // is (5 / 2 + 1) * 2 = 6 days. The period must be at least 1, because it
                        // is used as a divisor here.
                        report.NextSubmitTime = report.NextSubmitTime.AddDays(((iDays / jDays) + 1) * jDays);
                    }

                    // The time of day can still leave it behind now, so one more period is added
                    // in that case.
                    if (now.CompareTo(report.NextSubmitTime) > 0)
                    {
                        report.NextSubmitTime = report.NextSubmitTime.AddDays(jDays);
                    }
                    break;

                case (int)ScheduleType.Weekly:
                    {
                        // one week is 7 days
                        {
                            // The weekly period in days; every 2 weeks gives 14.
                            jDays = 7 * report.FrequencyEveryX;
                            if (iDays == 0)
                            {
                                // With less than a day elapsed, a full period is added.
                                iDays = jDays;
                            }

                            // The subscription still has not yet been generated!
                            if (iDays % jDays == 0)
                            {
                                // An exact multiple of the period is added as it is.
                                report.NextSubmitTime = report.NextSubmitTime.AddDays(iDays);
                            }
                            // Some cycles have been passed
                            else
                            {
                                // Otherwise it rounds up to the next multiple; with 10 days
                                // elapsed and a period of 7, that is (10 / 7 + 1) * 7 = 14 days.
                                iDays = ((iDays / jDays) + 1) * jDays;
                                report.NextSubmitTime = report.NextSubmitTime.AddDays(iDays);
                            }

                            if (report.NextSubmitTime.CompareTo(now) < 0)      // now > nexreporttime;
                            {
                                report.NextSubmitTime = report.NextSubmitTime.AddDays(jDays);
                            }
                        }
                    }
                    break;

                case (int)ScheduleType.Monthly:
                    // Monthly runs start again from today's date at the stored hour and minute,
                    // then move to the configured day.
                    report.NextSubmitTime = new DateTime(now.Year, now.Month, now.Day, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                    // if the report is first day or fifteenth day
                    if (report.FrequencyOption == (int)MonthlyType.FirstDay || report.FrequencyOption == (int)MonthlyType.MidDay)
                    {
                        // As in SetScheduleSubmitTime, the FirstDay and MidDay option value is the
                        // day of the month; if that day has passed this month, the next month is
                        // used.
                        report.NextSubmitTime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, report.FrequencyOption, report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                        if (now.CompareTo(report.NextSubmitTime) > 0)
                        {
                            report.NextSubmitTime = report.NextSubmitTime.AddMonths(1);
                        }
                    }
                    else if (report.FrequencyOption == (int)MonthlyType.LastDay)
                    {
                        report.NextSubmitTime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, DateTime.DaysInMonth(report.NextSubmitTime.Year, report.NextSubmitTime.Month), report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                        if (report.NextSubmitTime.CompareTo(now) < 0)
                        {
                            report.NextSubmitTime = report.NextSubmitTime.AddMonths(1);
                            // Adding a month can land short of the month's end, so the last day is
                            // computed again.
                            report.NextSubmitTime = new DateTime(report.NextSubmitTime.Year, report.NextSubmitTime.Month, DateTime.DaysInMonth(report.NextSubmitTime.Year, report.NextSubmitTime.Month), report.NextSubmitTime.Hour, report.NextSubmitTime.Minute, 0);
                        }
                    }
                    else
                    {
                        // A numbered day is clamped to the month length, and moves one month ahead
                        // if it has already passed.
                        report.NextSubmitTime = GetMonthlyDate(report.NextSubmitTime, 0, report.FrequencyOption);
                        if (now.CompareTo(report.NextSubmitTime) > 0)
                        {
                            report.NextSubmitTime = GetMonthlyDate(report.NextSubmitTime, 1, report.FrequencyOption);
                        }
                    }
                    break;

                default:
                    break;
            }
            // Saves the new time through the virtual UpdateSubscription, so the change is
            // persisted only when a derived class overrides it.
            UpdateSubscription(report);
        }

        /// <summary>
        /// Used by enable subscription. Switch status between 1 and 2. If the subscription's status =3, was not created at all, or the id of subscription does not consist in db, this function will return false.
        /// </summary>
        /// <param name="aReport"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public virtual bool SwitchStatus(ReportProfile aReport, ProfileStatus status)
        {
            int iRowCount = 0;
            // The command text and parameters are set before the connection opens; status is sent
            // as a smallint.
            m_Scmd.CommandText = "exec sp_RPT_SwitchSubStatus " +
                                 " @version" +
                                 ", @id" +
                                 ",  @status";
            m_Scmd.Parameters.Clear();
            m_Scmd.Parameters.Add("@version", SqlDbType.Int).Value = (int)aReport.Version;
            m_Scmd.Parameters.Add("@id", SqlDbType.Char, 36).Value = aReport.ID;
            m_Scmd.Parameters.Add("@status", SqlDbType.SmallInt).Value = (int)status;

            try
            {
                m_Conn.Open();
                // The reported number of affected rows decides the return value below.
                iRowCount = m_Scmd.ExecuteNonQuery();
                // Schedules are reloaded only after the status update has run; a reload failure is
                // wrapped as an IPC or general error.
                ReloadSchedule(aReport.Version);
            }
            catch (SqlException e)
            {
                throw new Exception("Cannot update DB status", e);
            }
            catch (Exception e)
            {
                if (e.Message.Contains("IPC"))
                {
                    throw new Exception("Cannot reload schedule due to IPC error or IPC doesn't work", e);
                }
                else
                {
                    throw new Exception("Cannot reload schedule. Error occurs!!", e);
                }
            }
            finally
            {
                if (m_Conn.State == ConnectionState.Open)
                {
                    m_Conn.Close();
                }
            }

            // True only when the database reported at least one row changed.
            if (iRowCount > 0)
            {
                return true;
            }
            return false;
        }
    }
}
