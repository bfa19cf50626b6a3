/*
 * Defines numeric enumerations for report tables, views, statuses, formats and schedules, plus a
 * data-access class that records report instances and their queue items in SQL Server, reads them
 * back and removes their exported files. Every InstanceWrapper method shares the single
 * SqlConnection and SqlCommand built in the constructor. Each method replaces the command's text
 * and parameters, runs it on an opened connection, and closes that connection in a finally block.
 * InsertScheduleInstance derives a date range from a profile, writes the instance row through
 * InsertInstance, then writes a task-queue row with the same instance ID through
 * InsertToTaskQueue. DeleteReportInstance asks a stored procedure for the report name and format,
 * then picks an export directory and file extension by template version, unregistering the ACL
 * resource first for CM50.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.Configuration ;
using System.IO;
using System.Text;
using System.Collections.Generic;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    #region Global Variables
    public enum ZipAttachment
    {
        UNZIP,
        ZIP
    }
    #region Table Definiton
    /// <summary>
    ///  Database tb_ReportTemplate Field name Definition
    /// </summary>
    public enum TemplateTable
    {
        /// <summary>
        /// Report Template File Name
        /// </summary>
        ID,

        /// <summary>
        /// Report Template Name.
        /// </summary>
        Name,

        /// <summary>
        /// Report Template Description
        /// </summary>
        Description,

        /// <summary>
        /// Report Template RPT File Location
        /// </summary>
        Location,
		
        /// <summary>
        /// Template Creator
        /// </summary>
        Creator,

        /// <summary>
        /// Template Modifier
        /// </summary>
        Modifier = 4
    }   

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so ReportID is 0 and ParamTemplate
    /// is 17; inserting a member in the middle renumbers every member after it.
    /// </summary>
    public enum OnetimeProfileTable
    {
        ReportID,

        Name,

        Description,

        Version,

        TemplateID,

        CreatedDate,

        NextSubmitTime,

        EntityInfos,

        Format, 

        DateFrom,

        DateTo,

        IsEnableAttach,

        MailList,

        Issuer,

        IP_SettingType,

        IP_FIELD_1,

        IP_FIELD_2	,

        ParamTemplate
    }

    /// <summary>
    /// Implicit values run from ReportID = 0 to ParamTemplate = 19; Frequency is 9 and
    /// IsUseCalendarDay is 12.
    /// </summary>
    public enum ScheduleProfileTable
    {
        ReportID,

        Name,

        Description,

        Version,

        TemplateID,

        CreatedDate,

        NextSubmitTime,

        EntityInfos,

        Format, 

        Frequency,

        FrequencyEveryX,

        FrequencyOption,

        IsUseCalendarDay,

        IsEnableAttach,

        MailList,

        Issuer,

        IP_SettingType,

        IP_FIELD_1,

        IP_FIELD_2,

        ParamTemplate
    }

    /// <summary>
    /// Implicit values run from ReportID = 0 to NotificationBody = 23, with Description at 20 and
    /// LatestUpdateStamp at 21.
    /// </summary>
    public enum SubscriptionTable
    {
        ReportID,

        ReportName,

        RPT_Version,

        CreatedDate,

        LastSubmittedDate,

        NextSubmitDate,

        EntityInfos,

        RPT_Format,

        Frequency,

        FrequencyEveryX,

        FrequencyOption,

        IsUseCalendarDay,

        EnableAttachment,
        
        Recipients,

        Issuer,

        Stop,

        ExtensibleParameter,

        Creator,

        CascadingFlag,

        DMServerID,
		
		Description,
		
		LatestUpdateStamp,

        NotificationSubject,

        NotificationBody
    }

    /// <summary>
    /// The numbers are the codes written to RPT_Status. They don't rise with progress: Complete is
    /// 110, below Submitted at 410. Compare statuses for equality, not with less-than or
    /// greater-than.
    /// </summary>
    public enum InstanceStatus 
    {
        /// <summary>
        /// InsertInstance always writes this code for a new instance row.
        /// </summary>
        Submitted = 410,
        Accepted = 420,
        InProgress = 430,
        Complete = 110,
        Failure = 990
    }

    /// <summary>
    /// Implicit values run from InstID = 0 to Location = 13.
    /// </summary>
    public enum InstanceView
    {
        InstID,

        SubID,

        ReportName,
        
        DateFrom,

        DateTo,

        Format,

        Version,

        Type,

        Size,

        Status,

        SubmittedTime, 

        CompletedTime,

        IsUseCalendarDay,

        Location

    }

    /// <summary>
    /// Implicit values run from ReportID = 0 to Location = 13, with InstanceID at 11.
    /// </summary>
    public enum OnetimeView
    {		
		ReportID,
		
		ReportName,
		
		Description,
		
		DateFrom,
		
		DateTo,
		
		NextSubmitTime,
		
		CompletedTime,
		
		Version,
		
		Format,
		
		Size,
		
		Status,
		
		InstanceID,
		
		CreatedDate,

        Location
    }


    /// <summary>
    /// Implicit values run from ReportID = 0 to CreatedDate = 10.
    /// </summary>
    public enum ScheduleView
    {
        ReportID,

        ReportName,

        Description,

        Frequency,

        FrequencyEveryX,

        FrequencyOption,

        LatestGeneratedTime,

        NextSubmitTime,

        Version,

        Status,

        CreatedDate

    }

    /// <summary>
    /// The values equal the column ordinals QueryInstance reads by literal number. For example,
    /// ReportID = 2 pairs with GetString(2) and SubmittedTime = 16 with GetDateTime(16). Ordinals 0
    /// and 1, and Params and IsSchedule, are not read there.
    /// </summary>
    public enum QueryInstanceInfo
    {
        ReportID = 2,

        Name = 3,

        Format = 4,

        EntityInfos = 5,

        DateFrom = 6,

        DateTo = 7,

        Issuer = 8,

        IsAttached = 9,

        Recipients = 10,

        Params = 11,

        IsSchedule = 12,

        IsCalendar = 13,
       
        MailSubject = 14,

        MailBody = 15,

        SubmittedTime = 16
    }

    /// <summary>
    /// Implicit values run from ReportID = 0 to IP_FIELD_2 = 23; Stop is 19.
    /// </summary>
    public enum ScheduleTaskTable
    {		
		ReportID,

        TemplateID,
		
		CreatedDate,
		
		Recurrence,
		
		EveryX,
		
		IssureDateInX,
		
		StartDate,
		
		EndDate,

        SubmitDate,
		
		LastSubmitTime,	
						
		NextSubmitTime,				
		
		IssureUser,
		
		Format,
		
		ParameterTemplate,
		
		NodeInfo,		
		
		DateRangeType,
		
		ListSubmitTimeStmp,
		
		IsAutoPurged,
		
		AutoPurgeNumber,


        Stop,

        IsUseCalendarDay,

        IP_SettingType,

        IP_FIELD_1,

        IP_FIELD_2


    }
    #endregion

    #region System Enumeration

    #region Status
    /// <summary>
    /// Enable is 1 here but 0 in ProfileStatus, so the same stored number means opposite things
    /// depending on which enum it is cast to.
    /// </summary>
    public enum Status
    {
        Disable = 0,
        Enable = 1
    }
	
    /// <summary>
    /// The values are inverted relative to Status: Disable is 1 and Enable is 0.
    /// </summary>
    public enum ProfileStatus
    {
        Disable = 1,
        Enable = 0
    }
    #endregion

    public enum FieldType
    {
        Data = 0,

        Series = 1,

        Category = 2,

        Unknown = 3
	}

    public enum ContentType
    {       
        StaticText = 0,

        LineChart = 1,

        BarChart = 2,

        PieChart = 3,

        DynamicTable = 4,

        GridTable = 5,

        GroupPieChart = 6,

        Unknown = 99
    }

    public enum ReportType
    {
        Onetime = 0,

        Schedule = 1
    }

    /// <summary>
    /// DeleteReportInstance treats CM25 (0) and CM30 as the old layout and CM50 as the new one. It
    /// leaves files alone for Unknown.
    /// </summary>
    public enum TemplateVersion
    {
        CM25 = 0,

        CM30 = 1,

        CM50 = 2,

        Unknown = 99
    }

    public enum TemplateType
    {
        Custom = 0,

        BuiltIn = 1
    }

    /// <summary>
    /// For CM50 instances these codes choose the export file extension in DeleteReportInstance: PDF
    /// 0, XML 2 and CSV 3. HTML and Unknown add no extension.
    /// </summary>
    public enum OutputFormat
    {
        PDF = 0 ,

        HTML = 1,

        XML = 2,
        
        CSV = 3,

        /// <summary>
        /// InsertScheduleInstance leaves non-CM50 instances at this value.
        /// </summary>
        Unknown = 990
    }


    /// <summary>
    /// These codes choose the extension for CM25 and CM30 files. ActiveX (1) and RPT (99) both map
    /// to ".rpt".
    /// </summary>
    public enum OldOutputFormat
    {
        ActiveX = 1,

        RTF = 4,

        PDF = 31,

        RPT = 99,

        Unknown = 990
    }

    public enum OrderType
    {
        ASC = 0,

        DESC = 1
    }

    public enum SortedOn
    {
        Value   = 0,
        Name    = 1,
        None    = 2
    }



    public enum NotificationType
    {
        User = 1,   // SendToUser

        Group = 2   // SendToGroup
    }

    /// <summary>
    /// Fixed and AllDays share the value 0, so once stored as a number the two can't be told apart.
    /// </summary>
    public enum OnetimePeriodType
    {
        Fixed     = 0,          // Custom date range

        AllDays   = 0,

        FullHours = 1,          // In X hours.

        Today     = 2,          // Today

        AWeek     = 3,          // In 7 + X days.

        TwoWeeks  = 4,          // In 14 + X days

        AMonth    = 5,           // In 30 + X days.

        Custom    = 99          // report date
    }



    /// <summary>
    /// InsertScheduleInstance handles only Daily, Weekly and Monthly specially. OnceDays, Weekly2,
    /// Once2Weeks and Onetime all fall to its default one-day range.
    /// </summary>
    public enum ScheduleType
    {
        Onetime         = 0,

        Daily           = 100,

        OnceDays        = 150,

        Weekly          = 200,

        Weekly2         = 220,

        Once2Weeks      = 250,

        Monthly         = 300
    }

    /// <summary>
    /// Day, Week and Month are 24, 7×24 and 30×24, so each is a multiple of Hour.
    /// </summary>
    public enum GroupType
    {
        None    = 0, // Default frequency, no aggregation

        Hour    = 1,

        Day     = 24,

        Week    = 168,

        Month   = 720,

        Unknown = 990
    }


    /// <summary>
    /// Values are day-of-month numbers. LastDay is 32, past any real day, so it can't be passed
    /// straight to a DateTime constructor as the day.
    /// </summary>
    public enum MonthlyType
    {
        FirstDay       = 1,

        FifthDay       = 5,

        TenthDay       = 10,

        MidDay         = 15,

        TwentiethDay   = 20,

        TwentyFifthDay = 25 ,

        LastDay        = 32
    }


    #endregion


    #endregion


    /// <summary>
    /// SQL wrapper
    /// </summary>
    /// 

    public class InstanceWrapper
    {
        /// <summary>
        /// Static, so every InstanceWrapper shares one logger.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(InstanceWrapper));
        #region Private Variables
        /// <summary>
        /// Created once in the constructor and opened and closed around each statement. An open
        /// connection never outlives a method call unless Close itself fails.
        /// </summary>
        SqlConnection	m_conn;		    // used for database connection

        /// <summary>
        /// Bound to m_conn for the object's lifetime. Each method overwrites its CommandText and
        /// clears its Parameters before adding its own, so no state carries over between calls.
        /// </summary>
        SqlCommand		m_scmd;		    // used for database modify action

        /// <summary>
        /// Read once in the constructor to build m_conn; later changes to the source don't reach
        /// the open connection string.
        /// </summary>
        AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString  m_ConnStr;// Web Config
        #endregion	
		
        #region Constructor
        /// <summary>
        /// Builds the connection and command but doesn't open the connection. Log4net configuration
        /// is reloaded on every construction.
        /// </summary>
        public InstanceWrapper(AlmeZo.CALLEDOR.Utilities.Configuration.IConnectionString connStr)
        {
            InitLog4net();
            m_ConnStr = connStr;
            m_conn = new SqlConnection(m_ConnStr.GetConnectionString());            
            m_scmd = new SqlCommand();
            m_scmd.Connection = m_conn;
        }
        #endregion

        #region Log4Net Function
        /// <summary>
        /// Loads the log4net XML configuration from the file at the path
        /// ReportUtility.GetLoggerLocation() returns.
        /// </summary>
        private void InitLog4net()
        {
            // Init Log
            log4net.Config.XmlConfigurator.Configure(new FileInfo(ReportUtility.GetLoggerLocation()));
        }
        #endregion

        /// <summary>
        /// [2007-12-8]Insert a new instance regarding to the information stored in the aReport own
        /// </summary>
        /// <param name="aReport"> the ReportProfile</param>
        /// <param name="dateFrom"> DateTime </param>
        public void InsertScheduleInstance(ReportProfile aReport, DateTime dateFrom)
        {
            DateTime fromDate;
            DateTime toDate;

            // calendar day
            if (aReport.IsUseCalendarDay)
            {
                // Calendar-day profiles start at midnight of dateFrom's date, discarding its time
                // of day.
                fromDate = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day);
                toDate = fromDate;
            }
            // customize day
            else
            {
                // Other profiles start on dateFrom's date at the hour of NextSubmitTime, with
                // minutes and seconds zeroed. For example, day D at 14:37 with NextSubmitTime hour
                // 8 gives D 08:00.
                fromDate = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, aReport.NextSubmitTime.Hour, 0, 0);
                toDate = fromDate;
            }
            

            #region Check issue day filed
            // The end of the range is the start plus one frequency period. For example, Weekly
            // with FrequencyEveryX = 2 adds 14 days.
            switch ((ScheduleType)aReport.Frequency)
            {
                case ScheduleType.Daily:            // a day since last gen.
                { 
                    toDate = toDate.AddDays(aReport.FrequencyEveryX);
                    break;
                }

                case ScheduleType.Weekly:           //7 days 
                {
                    toDate = toDate.AddDays(7 * aReport.FrequencyEveryX);
                    break;
                }

                case ScheduleType.Monthly:          // a month since last gen.
                { 
                    // Monthly always adds exactly one month and ignores FrequencyEveryX.
                    toDate = toDate.AddMonths(1);
                    break;
                }

                // Every other frequency value, including the OnceDays and Weekly2 codes, gets a
                // one-day range.
                default:                            // the issue date will be one day between the less limit.
                    toDate = toDate.AddDays(1);
                    break;
            }
            
            #region Check the IssueDate, if it is later than now, modify it.
            DateTime now = DateTime.Now;
            // The current time truncated to the hour; the range end is capped to it below.
            DateTime today = new DateTime(now.Year ,DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0 , 0);
            #endregion
            
            //if it is later than now, modify it.
            if (DateTime.Compare(toDate, today) > 0)
            {
               toDate = today;
            }
            #endregion

            // create a Record for the InstanceInformation

            ReportInstance instance = new ReportInstance( Guid.NewGuid().ToString(),
                                                            aReport.ID,

                                                            aReport.Name,
                                                                                    
                                                            aReport.Issuer,

                                                            OutputFormat.Unknown,

                                                            aReport.EnableAttachment,

                                                            fromDate,
                                                            toDate);

            // Only CM50 profiles pass their format to the instance row. Other versions keep
            // OutputFormat.Unknown (990).
            if (aReport.Version == TemplateVersion.CM50)
            {
                instance.Format = (OutputFormat)aReport.Format;
            }

			// 2007/11/10: add one parameter "Schedule" to indecate this insert belows to one release instance.
            InsertInstance(instance, ReportType.Schedule);
            // Runs after InsertInstance, so instance.ID already holds the upper-case GUID
            // InsertInstance assigned. The instance row and the queue row therefore share that ID,
            // not the GUID passed to the constructor.
            InsertToTaskQueue(aReport, instance);
        }
        #region Instance Management
        /// <summary>
        /// Insert a instance for a profile.
        /// </summary>
        /// <param name="instance"> ReportInstance object</param>
        /// <param name="type"> a indicator used to assign the "Schedule" attribute.</param>
        
        public bool InsertInstance(ReportInstance instance, ReportType type)
        {
            #region Init Database
            // Becomes false only when the insert throws a SqlException; other exception types
            // propagate to the caller.
            bool retVal = true;

            try
            {
                #region generate the instance id 
                // Replaces any incoming ID. The default GUID text is 36 characters, which matches
                // the Char(36) @instid parameter.
                instance.ID = Guid.NewGuid().ToString().ToUpper();
                #endregion

                // Init Database Access
                m_scmd.CommandText = "exec sp_InsertReportInstance @instid, @subid, @name, @isSchedule, @format,  @from, @to, @submitedtiime, @status";

                // Required because the command is shared; parameters left from a previous call
                // would otherwise stay on it.
                m_scmd.Parameters.Clear();

                //1
                m_scmd.Parameters.Add("@instid", System.Data.SqlDbType.Char,36).Value		        = instance.ID;

                //2
                m_scmd.Parameters.Add("@subid", System.Data.SqlDbType.Char, 36).Value		        = instance.ReportID;
                //3
                m_scmd.Parameters.Add("@name",  System.Data.SqlDbType.NVarChar, 256).Value			        = instance.Name;
                //4
                m_scmd.Parameters.Add("@isSchedule",System.Data.SqlDbType.SmallInt).Value	            = (int)type;
                //5
                m_scmd.Parameters.Add("@format",  System.Data.SqlDbType.Int).Value			    = instance.Format ;
                //6
                m_scmd.Parameters.Add("@from", System.Data.SqlDbType.DateTime).Value			    = instance.DateFrom;
                //7
                m_scmd.Parameters.Add("@to", System.Data.SqlDbType.DateTime).Value			        = instance.DateTo;
                //8
                m_scmd.Parameters.Add("@submitedtiime", System.Data.SqlDbType.DateTime).Value		        = instance.SubmittedTime;

                //9
                m_scmd.Parameters.Add("@status", System.Data.SqlDbType.Int).Value			        = (int)InstanceStatus.Submitted;
                
                // The stored procedure receives the InstanceStatus.Submitted code (410) as the
                // initial status.
                m_conn.Open();
                m_scmd.ExecuteNonQuery();

            }
            catch (SqlException e)
            {
                // The error is logged and turned into a false return instead of being rethrown.
                m_logger.Error("Insert  new instance error", e);
                retVal = false;
            }
            finally
            {
                // Open may have failed, so the connection is closed only if it actually reached
                // the Open state.
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
            // Logged after the finally block, so it appears whether or not the insert succeeded.
            m_logger.Info(string.Format("instID = {0}, ReportID = {1}, Name = {2}, submitedtiime = {3}, Issuer = {4}",
                instance.ID, instance.ReportID, instance.Name, instance.SubmittedTime.ToString(), instance.Issuer ));
            #endregion
            return retVal;
        }

        // called by C# Process Management.
        public bool UpdateInstanceStatus(string instId, InstanceStatus status, int size, string filepath)
        {
            // Becomes true only when the UPDATE reports exactly one affected row.
            bool retVal = false;
            m_logger.Info(
                string.Format("instID = {0}, status = {1}, now = {2}, filepath = {3}, size = {4}",
                instId, (int)status, DateTime.Now.ToString(), string.Empty, size));

            try
            {
                // The completion time is stamped with the local DateTime.Now whatever status is
                // written, including non-final ones such as InProgress.
                m_scmd.CommandText = "UPDATE tb_ReportInstance SET RPT_Status = @status, RPT_CompletedTime=@now, RPT_InstanceLocation = @filepath, RPT_Size=@size WHERE RPT_InstanceID =@instID";

                m_scmd.Parameters.Clear();
                m_scmd.Parameters.Add("@instID", System.Data.SqlDbType.VarChar, 36).Value	= instId;

                m_scmd.Parameters.Add("@status", System.Data.SqlDbType.Int).Value	= (int)status;

		        m_scmd.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value	= DateTime.Now;

                // 檔名
                m_scmd.Parameters.Add("@filepath",System.Data.SqlDbType.NVarChar,512).Value = filepath;

                m_scmd.Parameters.Add("@size",System.Data.SqlDbType.Int).Value = size;

                m_conn.Open();
                // An unknown instance ID affects zero rows and returns false; more than one
                // matching row also returns false, even though all of them were updated.
                if (m_scmd.ExecuteNonQuery() == 1)
                {
                    retVal = true;
                }
            }
            catch (SqlException e)
            {
                // Database errors are logged and reported as false rather than thrown.
                m_logger.Error(string.Format("Update  instance Status error, instance ID = {0}", instId), e);
                retVal = false;
            }
            finally
            {
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }

            return retVal;

        }
       
        #endregion

        #region Task Queue Management
        /// <summary>
        /// Adds one queue row for an instance InsertInstance has already written. Failures are only
        /// logged, so InsertScheduleInstance can't tell whether the queue row exists.
        /// </summary>
        private void InsertToTaskQueue(ReportProfile aReport,  ReportInstance instance)
        {
            try
            {
                #region insert a record into the task queue.
                // Every new queue item starts with a retry count of 0.
                int retryCount = 0;
                

                // RPT_GenDate gets a fixed literal in the SQL text, not a parameter.
                string cmdStr = "insert into TB_ReportTaskQueue(RPT_ID, RPT_GenDate, RPT_IssueUser,RPT_RetryCount,  RPT_LoginToken,RPT_NodeInfo,RPT_ParameterTemplate,RPT_MailList,RPT_IsNeedAttacheInMail) " 
                                            + "values(@ItemID,'1900/1/1',@Issuer,@RetryCount,@LoginToken,@NodeInfo,@ParamTemplate,  @MailList, @IsNeedAttacheInMail)";

                m_scmd.CommandText = cmdStr;
                m_scmd.Parameters.Clear();

                // Uses the instance ID, tying the queue row to the instance row.
                m_scmd.Parameters.Add("@ItemID"                 ,SqlDbType.Char  ,36).Value = instance.ID;
                
                m_scmd.Parameters.Add("@Issuer"                 ,SqlDbType.Char,256).Value = instance.Issuer ;

                m_scmd.Parameters.Add("@RetryCount"             ,SqlDbType.Int).Value = retryCount;

                // The issuer string is stored again as the login token.
                m_scmd.Parameters.Add("@LoginToken"             ,SqlDbType.Char,256).Value = instance.Issuer;

                // For versions other than CM50, a trailing comma is appended to Target before it
                // is encoded. For example, "a,b" is stored as "a,b,".
                if (aReport.Version != TemplateVersion.CM50)
                {
                    aReport.Target += ",";
                }
                // ASCII encoding turns any non-ASCII character in Target into '?'. The template
                // parameters on the next line use UTF-8 and keep every character.
                m_scmd.Parameters.Add("@NodeInfo"               ,SqlDbType.Image).Value = Encoding.ASCII.GetBytes(aReport.Target);

                m_scmd.Parameters.Add("@ParamTemplate"          ,SqlDbType.Image).Value = Encoding.UTF8.GetBytes(aReport.TemplateParam);

                // The mail list is also ASCII-encoded, so non-ASCII characters in addresses or
                // names become '?'.
                m_scmd.Parameters.Add("@MailList"               ,SqlDbType.Image).Value = Encoding.ASCII.GetBytes(aReport.GetMailList());

                // The boolean is stored as SmallInt 1 or 0.
                if (aReport.EnableAttachment)
                {
                    m_scmd.Parameters.Add("@IsNeedAttacheInMail"    ,SqlDbType.SmallInt).Value = 1 ;
                }
                else
                {
                    m_scmd.Parameters.Add("@IsNeedAttacheInMail"    ,SqlDbType.SmallInt).Value = 0 ;
                }
                
                m_conn.Open();

                m_scmd.ExecuteNonQuery();
                #endregion
            }
            catch (SqlException e)
            {
                // Logged and swallowed; the caller is not informed of the failure.
                m_logger.Error(string.Format("Insert item to task queue error, Report ID = {0}, Instance ID={1}",aReport.ID, instance.ID), e);
            }
            finally
            {
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
        }
        #endregion   

        #region Delete Methods

        /// <summary>
        /// Convenience overload that discards the report name the full overload returns through its
        /// out parameter.
        /// </summary>
        public bool DeleteReportInstance(string instId, TemplateVersion version)
        {
            string filelocation;
            return DeleteReportInstance(instId, version, out filelocation);
        }
        /// <summary>
        /// Delete report related resources for the specific instance
        /// </summary>
        /// <param name="instId"> ID for the report instance</param>
        /// <param name="version"> the file version, 3.0 or 5.0</param>
        public bool DeleteReportInstance(string instId, TemplateVersion version, out string reportname)
        {
			// Stays empty if the procedure returns no row.
			reportname = string.Empty;
            // Stays 0 when no row comes back. For CM50, 0 is OutputFormat.PDF, so the code still
            // looks for a ".pdf" file. For CM25 or CM30, 0 matches no case and no extension is
            // added.
            int format = 0 ;
            #region Check   
            // Only the exact empty string is rejected, returning false before any database work.
            if (instId == string.Empty)
            {
                return false;
            }
            #endregion

            #region Get instance location.
            try
            {
                // The first row of the procedure's result supplies the report name (column 0) and
                // the format code (column 1) used to locate the export file.
                m_scmd.CommandText = "exec sp_RPT_DeletetInstance @instID, @version";
                m_scmd.Parameters.Clear();
                m_scmd.Parameters.Add("@instID", SqlDbType.VarChar, 36).Value	= instId;
                m_scmd.Parameters.Add("@version", SqlDbType.Int).Value = (int)version;
                m_conn.Open();
                // Executing the cmd
                SqlDataReader reader = m_scmd.ExecuteReader();

                // deal with the each profile settings
                if ( reader.HasRows && reader.Read() )
                {
					reportname = reader.GetString(0);
                    format = reader.GetInt32(1);
                }
                // Closed here on the success path, before UnregisterReportResource reuses the
                // shared command and connection.
                reader.Close();                
            }

        #region Catch sql error.
            catch (SqlException e)
            {
                m_logger.Error(string.Format("Delete report instance error, instance ID = {0}", instId), e);
                // Database errors are logged and rethrown, so no file deletion is attempted.
                throw e;
            }

            finally
            {
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
            #endregion

            #endregion

            #region Delete file.
            try
            {
                // Comparing to 0 selects CM25. CM25 and CM30 share the old export directory and
                // the OldOutputFormat codes.
                if (( version == 0 ) || (version == TemplateVersion.CM30))
                {
                    // The directory and instance ID are concatenated with no separator added, so
                    // the directory string must already end in one.
                    string workingLocation = ReportUtility.GetReportOldExportDirectory()  + instId;

                    // For example, code 31 gives "<id>.pdf", 4 gives "<id>.rtf", and 1 or 99 gives
                    // "<id>.rpt". Any other code leaves the bare ID as the path.
                    switch (format)
                    {
                        case (int)OldOutputFormat.PDF    :
                        {
                            workingLocation += ".pdf";
                            break;
                        }
                        case (int)OldOutputFormat.RTF    :
                        {
                            workingLocation += ".rtf";
                            break;
                        }
                        case (int)OldOutputFormat.ActiveX:
                        case (int)OldOutputFormat.RPT    :
                        {
                            workingLocation += ".rpt";
                            break;
                        }
                        
                        default: break;

                    }

                    // delete file.
                    try
                    {
                        // A missing file is not an error. Delete failures are logged at debug
                        // level and swallowed, so the method still returns true.
                        if (File.Exists(workingLocation))
                        {
                            File.Delete(workingLocation);
                        }
                    }
                    catch (System.Exception excep)
                    {
                        m_logger.Debug("[SEGTT-165125] exception string = " + excep.ToString());
                    }
                }
                else if (version == TemplateVersion.CM50)
                {
                    // Unregister report resource.
                    UnregisterReportResource(instId);

                    // Same concatenation rule as the old directory: the configured path must end
                    // with a separator.
                    string exportLocation = ReportUtility.GetReportExportDirectory() + instId;

                    // HTML (1) and unrecognised codes add no extension, so the bare-ID path is
                    // checked below as a directory.
                    switch (format)
                    {
                        case (int)OutputFormat.PDF:
                        {
                            exportLocation += ".pdf";
                            break;
                        }    
                        case (int)OutputFormat.XML:
                        {
                            exportLocation += ".xml";
                            break;
                        }     
                        case (int)OutputFormat.CSV:
                        {
                            exportLocation += ".csv";
                            break;
                        }  
                        default: break;
                    }

                    try
                    {
                        // A file at the path takes precedence. Only when no file exists is a
                        // directory with that name removed, together with everything inside it.
                        if (File.Exists(exportLocation))
                        {
                            File.Delete(exportLocation);
                        } 
                        else if (Directory.Exists(exportLocation))
                        {
                            Directory.Delete(exportLocation, true);
                        }
                    }
                    catch (System.Exception excep)
                    {
                        // Errors from the file or directory delete are logged and swallowed.
                        m_logger.Debug("[SEGTT-165125] exception string = " + excep.ToString());
                    }
                    
                }

            }
            #region Catch file IO exception
            catch (IOException ioe)
            {
                throw ioe;
            }
            #endregion
            #endregion

            // Returns true whenever no exception escaped, even if the procedure returned no row or
            // no file was found.
            return true;
        }
        #endregion

        #region Query Methods

        /// <summary>
        /// Query the Report Instance Information from the database.
        /// </summary>
        /// <param name="instId"> a string with paattern 'xxxxx-xxx-xx..' shows the instance id</param>
        /// <returns>ReportInstance</returns>
        public ReportInstance QueryInstance(string instId)
        {
            #region Variables
            SqlDataReader aReader;
            // Created up front, so when no row matches the caller still gets an instance with only
            // ID set.
            ReportInstance instance = new ReportInstance();
            #endregion

            // Init Database Access
            #region Query Instance Infomation

            #region Function body
            try
            {
                m_logger.Debug("Query Report instance  = %d" + instId);

                m_scmd.CommandText = "exec sp_RPT_QueryInstanceInfo @instID";
                m_scmd.Parameters.Clear();
                m_scmd.Parameters.Add("@instID", SqlDbType.Char, 36).Value	 = instId;

                // Set from the argument before the query, not from the result row.
                instance.ID = instId;

                m_conn.Open();

                // Executing the cmd
                aReader = m_scmd.ExecuteReader();

                #region Setting data for each profile instance
                // Only the first row is read; any further rows are ignored.
                if (aReader.HasRows && aReader.Read())
                {
                    #region Properties that don't consider null.
                    // DBNull.ToString() yields an empty string, so this check skips NULL columns
                    // that GetString would reject.
                    if (aReader[3].ToString() != string.Empty)
                    {
                        instance.Name = aReader.GetString(3).Trim();
                    }

                    // Format, both dates, ReportID and SubmittedTime are read without null checks,
                    // so the procedure must return non-NULL values for these columns or the typed
                    // getters throw.
                    instance.Format = (OutputFormat)aReader.GetInt32(4);
                    instance.DateFrom = aReader.GetDateTime(6);
                    instance.DateTo = aReader.GetDateTime(7);
                    instance.ReportID = aReader.GetString(2).Trim();
                    instance.SubmittedTime = aReader.GetDateTime(16);
                    #endregion

                    if (aReader[8].ToString() != string.Empty)
                    {
                        instance.Issuer = aReader.GetString(8).Trim();
                    }

                    #region Entity Infos
                    // The bytes are decoded as ASCII and split on commas with empty entries kept.
                    // For example, "a,b," yields three entries, the last one empty.
                    if (aReader[5].ToString() != "")
                    {
                        byte[] bytes = aReader.GetSqlBytes(5).Buffer;
                        string entityInfos = Encoding.ASCII.GetString(bytes);
                        instance.EntityInfos = entityInfos.Split(',');
                    }                    								
                    #endregion

                    #region Recipients
                    // A NULL recipients column gives an empty string rather than null.
                    if (aReader[10].ToString() != "")
                    {
                        byte[] bytes = aReader.GetSqlBytes(10).Buffer;
                        instance.Recipients = Encoding.ASCII.GetString(bytes);
                    }
                    else
                    {
                        instance.Recipients = string.Empty;
                    }
                    #endregion

                    #region Is Attached. 
                    // GetInt16 requires the column to be smallint. Only 1 maps to true; any other
                    // value maps to false.
                    Int16 isAttached = aReader.GetInt16(9);
                    if (isAttached == 1)
                    {
                        instance.IsAttached = true;
                    }
                    else
                    {
                        instance.IsAttached = false;
                    }
                    #endregion

                    #region Is used calendar day
                    // Same 1-means-true rule as the attachment flag, read from ordinal 13.
                    Int16 isCalendarDay = aReader.GetInt16(13);
                    if (isCalendarDay == 1)
                    {
                        instance.IsUseCalendarDay = true;
                    }
                    else
                    {
                        instance.IsUseCalendarDay = false;
                    }
                    #endregion

                    #region Notification Subject
                    // A NULL subject becomes an empty string, so callers never see null here.
                    if (aReader[14].ToString() != string.Empty)
                    {
                        instance.NotifictionSubject = aReader.GetString(14).Trim();
                    }
                    else
                    {
                        instance.NotifictionSubject = string.Empty;
                    }
                    #endregion

                    #region Notification Body
                    // A NULL body becomes an empty string, as with the subject.
                    if (aReader[15].ToString() != string.Empty)
                    {
                        instance.NotifictionBody = aReader.GetString(15).Trim() ;
                    }
                    else
                    {
                        instance.NotifictionBody = string.Empty;
                    }
                    #endregion
                }
                #endregion

            }
            #endregion

            #region Catch Database Exception
            catch (System.Data.SqlClient.SqlException e)
            {
                m_logger.Error(string.Format("Query report instance error, instance ID = {0}", instId), e);
                throw e;
            }
            catch (System.NullReferenceException e)
            {
                // Null references during the mapping are logged with the instance ID and rethrown.
                m_logger.Error(string.Format("Query report instance error, instance ID = {0}", instId), e);
                throw e;
            }
            finally
            {
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
            #endregion

            #endregion

            return instance;

        }

        /// <summary>
        /// get the used template id and name list from the report instance.
        /// </summary>
        /// <param name="instanceID"> The instance ID </param>
        /// <param name="templateIDs"> used template ids list. </param>
        /// <param name="templateNames"> used template naems list. </param>
        public void GetTemplateInfoByInstanceID(string instanceID,
                                                    out List<string> templateIDs, out List<string> templateNames)
        {
            // Both lists are created before the query, so an instance with no templates returns
            // two empty lists.
            templateIDs = new List<string>();

            templateNames = new List<string>();
            m_logger.Info(string.Format("[InstanceID = {0}] Start QueryBasicInfo", instanceID));
            try
            {
                m_logger.Info(string.Format("[InstanceID = {0}] Get used template id and name", instanceID));
                m_scmd.CommandText = "exec sp_RPT_QueryTemplateInfos @instID";
                m_logger.Debug(string.Format("[InstanceID = {0}] Execute  command = {1}",
                                                                            instanceID, m_scmd.CommandText));
                m_scmd.Parameters.Clear();
                m_scmd.Parameters.Add("@instID", SqlDbType.VarChar, 36).Value	 = instanceID;
                m_conn.Open();

                // Executing the cmd
                SqlDataReader reader = m_scmd.ExecuteReader();

                // deal with the each profile settings
                while ( reader.HasRows && reader.Read() )
                {
                    templateIDs.Add(reader.GetString(0));
                    templateNames.Add(reader.GetString(1));
                    m_logger.Debug(string.Format("[InstanceID = {0}] TemplateID= {1}, name = {2}  ",
                                            instanceID, reader.GetString(0), reader.GetString(1).Trim()));
                }
            }
            #region Catch SQL Error
            catch (SqlException e)
            {
                m_logger.Error(string.Format("[InstanceID = {0}] Get TemplateInfo By InstanceID SQLException occured!!  ", instanceID), e);
                // SQL errors are rethrown as a ReportUtilityException carrying only the original
                // message text.
                throw new ReportUtilityException("[XML basicinfo query error] " + e.Message);
            }
            #endregion
            finally
            {
                if (m_conn.State  == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }

        }
        #endregion   

        #region ACL Deletion
        /// <summary>
        /// Called by DeleteReportInstance for CM50 instances before their files are removed. Its
        /// exceptions propagate out of that deletion.
        /// </summary>
        private bool UnregisterReportResource(string instId)
        {
            #region Check
            // The empty string returns false without touching the database.
            if (instId == "")
                return false;

            int toDel = 0;
            #endregion

            #region Unregister report resource.
            try
            {
                m_conn.Open();
                m_scmd.CommandText = "exec sp_ACL_DeleteResource @instId";
                m_scmd.Parameters.Clear();
                m_scmd.Parameters.Add("@instId", SqlDbType.Char, 36).Value = instId;
                // Holds the affected-row count that ExecuteNonQuery reports for the procedure.
                toDel = m_scmd.ExecuteNonQuery();
            }
            #region Catch Exception
            catch (System.InvalidOperationException e)
            {
                // Rethrown unchanged, so DeleteReportInstance stops before deleting files.
                throw e;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw e;
            }
            #endregion finally
            finally
            {
                if (m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
            #endregion

            #region Check if delete is successful or not.
            // Only a count of exactly zero means failure. Any other value, including the -1
            // ExecuteNonQuery returns when row counts are suppressed, counts as success.
            if (toDel == 0) 
            {
                // fail to delete resource
                return false;
            }
            else
            {
                // successful
                return true;
            }
            #endregion
        }
        #endregion
		

    }
}
