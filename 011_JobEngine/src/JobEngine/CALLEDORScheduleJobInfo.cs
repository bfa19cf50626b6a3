/*
 * Builds scheduled jobs from an XML settings file and lets callers add, replace, remove, start and
 * stop jobs at run time. The constructor creates a JobStepFactory and then loads every Job element
 * into a new job collection. Each job gets its steps linked by ConnectJobSteps and a
 * CALLEDORSchedule or CALLEDORSpecificSchedule. RepeatAt, StartAt and AddJob each wrap one
 * function step in a new job and replace any job of the same name. Every access to the collection
 * is made under m_jobCollectionLock.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;

using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.JobEngine
{
    /// <summary>
    /// Purpose: load the jobs of the job setting file and add, remove, start and stop scheduled jobs
    /// </summary>
    public class CALLEDORScheduleJobInfo
    {
        /// <summary>
        /// Used as a step's timeout when the attribute is missing or not a whole number; it becomes
        /// the SQL command timeout in seconds.
        /// </summary>
        private const int DEFAULT_SQL_CMD_TIMEOUT = 30; // 30 sec
        /// <summary>
        /// This XPath is absolute, so only Job elements directly under the ScheduleJobSetting root
        /// are loaded; the other names are relative to a Job or JobStep element.
        /// </summary>
        private const string JOB_INFO_XPATH_Job_Nodes = "/ScheduleJobSetting/Job";
        private const string JOB_INFO_XPATH_JobStep = "JobStep";
        private const string JOB_INFO_XPATH_Schedule = "Schedule";
        private const string JOB_INFO_ATTRIBUTE_interval = "interval";
        private const string JOB_INFO_ATTRIBUTE_start_time = "start_time";
        private const string JOB_INFO_ATTRIBUTE_start = "start";
        private const string JOB_INFO_ATTRIBUTE_type = "type";
        private const string JOB_INFO_ATTRIBUTE_timeout = "timeout";
        private const string JOB_INFO_ATTRIBUTE_id = "id";
        private const string JOB_INFO_ATTRIBUTE_name = "name";
        private const string JOB_INFO_ATTRIBUTE_on_fail_action = "on_fail_action";
        private const string JOB_INFO_ATTRIBUTE_on_success_action = "on_success_action";

        CALLEDORJobCollection m_jobCollection;
        JobStepFactory m_jobStepCreater;

        /// <summary>
        /// Exposes the same lock the methods below take, so outside code can enumerate or change
        /// the jobs without racing them.
        /// </summary>
        public object JobCollectionLock
        {
            get { return m_jobCollectionLock; }
        }

        private object m_jobCollectionLock = new object();

        /// <summary>
        /// Construct the CALLEDORSheduleJobInfo object to provide a job collection which can be scheduled
        /// </summary>
        /// <param name="filename">The job schedule setting file</param>
        /// <param name="storedProcAssembly">The DBExecutor.Invoke assembly</param>
        /// <param name="classStepAssembly">The DLL with the class functions to be invoked</param>
        /// <param name="connPool">The database connection pool</param>
        public CALLEDORScheduleJobInfo( string filename,
                                    System.Reflection.Assembly storedProcAssembly,
                                    System.Reflection.Assembly classStepAssembly,
                                    IConnectionPool connPool)
        {
            // The factory must exist before loading, because every step read from the file is
            // created through it.
            m_jobStepCreater = new JobStepFactory(storedProcAssembly, classStepAssembly, connPool);
            loadCALLEDORJob(filename);
        }





        /// <summary>
        /// Builds a one-step job that calls commandText with parameters, fires at specificTime
        /// ("HH:mm:ss") and then every days days through CALLEDORSpecificSchedule.
        /// </summary>
        public CALLEDORJob RepeatAt(string specificTime, int days, string jobName, string commandText, params object[] parameters)
        {
            //create StepCollection object
            CALLEDORJobStepCollection stepCollection = new CALLEDORJobStepCollection();
            CALLEDORJobStepCommand stepCommand = new CALLEDORJobStepCommand();
            stepCommand.Command = commandText;
            stepCommand.Parameters = parameters;

            // Function steps resolve commandText as "Namespace::Class.Method" in the class step
            // assembly, so a malformed command throws here before any existing job is replaced.
            CALLEDORJobStep step = m_jobStepCreater.Create(CALLEDORJobStepType.Fuction, stepCommand);
            step.StepID = 0;
            step.Name = commandText;
            // GotoNextStep keeps the invokers set by the step constructor, and with a single step
            // ConnectJobSteps finds no successor, so success ends at SuccessStep and failure at
            // FailureStep.
            step.OnFailureAction = CALLEDORJobStepAction.GotoNextStep;
            step.OnSuccessAction = CALLEDORJobStepAction.GotoNextStep;

            stepCollection.Add(step.StepID, step);
            stepCollection.ConnectJobSteps();

            //create Job , timer interval setting
            CALLEDORJob job = new CALLEDORJob(stepCollection, new CALLEDORSpecificSchedule(specificTime, days));
            job.Name = jobName;
            job.StartStepID = 0;

            lock (m_jobCollectionLock)
            {
                // Only the first job with the same name is stopped and removed, and the break ends
                // the loop right after the removal so enumeration does not continue over the
                // changed collection. The new job is added but not started here.
                foreach (CALLEDORJob j in m_jobCollection)
                {
                    if (j.Name == jobName)
                    {
                        j.ScheduleStop();

                        //Release Memory
                        m_jobCollection.Remove(j);
                        break;
                    }

                }
                m_jobCollection.Add(job);
            }
            return job;
        }



        /// <summary>
        /// Only the time of day of lastUpdateTime is kept, formatted without zero padding (9:05:00
        /// becomes "9:5:0"), which int.Parse in the schedule still reads.
        /// </summary>
        public CALLEDORJob StartAt(DateTime lastUpdateTime, int intervalInSecs, string jobName, string commandText, params object[] parameters)
        {

            return StartAt(
                $"{lastUpdateTime.Hour.ToString()}:{lastUpdateTime.Minute.ToString()}:{lastUpdateTime.Second.ToString()}",
                intervalInSecs,
                jobName,
                commandText,
                parameters);

        }
        
        /// <summary>
        /// Repeat calling "CALLEDOR.Logic.Dll::CheckMyStatus()" every 30 minutes
        /// </summary>
        /// <param name="specificTime">Exact time</param>
        /// <param name="intervalInSecs">Interval in seconds such as 1800 </param>
        /// <param name="jobName"></param>
        /// <param name="commandText">"CALLEDOR.Logic.Dll::CheckMyStatus()"</param>
        /// <returns></returns>
        public CALLEDORJob StartAt(string specificTime, int intervalInSecs, string jobName, string commandText, params object[] parameters)
        {
            //create StepCollection object
            CALLEDORJobStepCollection stepCollection = new CALLEDORJobStepCollection();
            // Same one-step job as RepeatAt, but on a CALLEDORSchedule that repeats every
            // intervalInSecs seconds instead of every few days.
            CALLEDORJobStepCommand stepCommand = new CALLEDORJobStepCommand();
            stepCommand.Command = commandText;
            stepCommand.Parameters = parameters;

            //create JobStep 
            CALLEDORJobStep step = m_jobStepCreater.Create(CALLEDORJobStepType.Fuction, stepCommand);
            step.StepID = 0;
            step.Name = commandText;
            step.OnFailureAction = CALLEDORJobStepAction.GotoNextStep;
            step.OnSuccessAction = CALLEDORJobStepAction.GotoNextStep;

            stepCollection.Add(step.StepID, step);
            stepCollection.ConnectJobSteps();

            //create Job , timer interval setting
            TimeSpan interval = new TimeSpan(0, 0, intervalInSecs);
            // The schedule first fires at specificTime today, or at the next interval slot after
            // it if that time has passed, and then every intervalInSecs seconds, e.g. 1800 for 30
            // minutes.
            CALLEDORJob job = new CALLEDORJob(stepCollection, new CALLEDORSchedule(interval, specificTime));
            job.Name = jobName;
            job.StartStepID = 0;

            lock (m_jobCollectionLock)
            {
                foreach (CALLEDORJob j in m_jobCollection)
                {
                    if (j.Name == jobName)
                    {
                        j.ScheduleStop();

                        //Release Memory
                        m_jobCollection.Remove(j);
                        break;
                    }

                }
                m_jobCollection.Add(job);
            }
            return job;
        }


        /// <summary> 
        /// Repeat calling "CALLEDOR.Logic.Dll::CheckMyStatus()" every 30 minutes later
        /// </summary>
        /// <param name="jobName"></param>
        /// <param name="commandText">"CALLEDOR.Logic.Dll::CheckMyStatus()"</param>
        /// <param name="repeatInSeconds">30 * 60</param>
        /// <returns></returns>
        public CALLEDORJob AddJob(string jobName, string commandText, int repeatInSeconds, params object[] parameters)
        {
            //create StepCollection object
            CALLEDORJobStepCollection stepCollection = new CALLEDORJobStepCollection();
            CALLEDORJobStepCommand stepCommand = new CALLEDORJobStepCommand();
            stepCommand.Command = commandText;
            stepCommand.Parameters = parameters;

            CALLEDORJobStep step = m_jobStepCreater.Create(CALLEDORJobStepType.Fuction, stepCommand);
            step.StepID = 0;
            step.Name = commandText;
            step.OnFailureAction = CALLEDORJobStepAction.GotoNextStep;
            step.OnSuccessAction = CALLEDORJobStepAction.GotoNextStep;

            stepCollection.Add(step.StepID, step);
            stepCollection.ConnectJobSteps();

            TimeSpan interval = new TimeSpan(0, 0, repeatInSeconds);
            // No specific time is given, so the first run comes one interval after the schedule
            // starts and then every repeatInSeconds seconds.
            CALLEDORJob job = new CALLEDORJob(stepCollection, new CALLEDORSchedule(interval));
            job.Name = jobName;
            job.StartStepID = 0;

            lock (m_jobCollectionLock)
            {
                foreach (CALLEDORJob j in m_jobCollection)
                {
                    if (j.Name == jobName)
                    {
                        j.ScheduleStop();

                        //Release Memory
                        m_jobCollection.Remove(j);
                        break;
                    }

                }

                m_jobCollection.Add(job);
            }
            return job;
        }

        /// <summary>
        /// Stops and removes the first job with this name; an unknown name changes nothing. The
        /// removal happens after the loop so the collection is not changed while it is enumerated.
        /// </summary>
        public void RemoveJob(string jobName)
        {
            lock (m_jobCollectionLock)
            {
                CALLEDORJob job = null;
                foreach (CALLEDORJob j in m_jobCollection)
                {
                    if (j.Name == jobName)
                    {
                        job = j;
                        job.ScheduleStop();
                        break;
                    }
                }
                if (job != null)
                    m_jobCollection.Remove(job);

            }//lock
        }

        /// <summary>
        /// Starts every job's schedule under the lock; jobs added afterwards are not started by
        /// this call.
        /// </summary>
        public void StartAllJobs()
        {
            lock (m_jobCollectionLock)
            {
                foreach (CALLEDORJob job in m_jobCollection)
                {
                    job.ScheduleRun();
                }
            }
        }

        /// <summary>
        /// Stops every job's schedule but leaves the jobs in the collection.
        /// </summary>
        public void StopAllJobs()
        {
            lock (m_jobCollectionLock)
            {
                foreach (CALLEDORJob job in m_jobCollection)
                {
                    job.ScheduleStop();
                }
            }
        }

        /// <summary>
        /// Create job according to the job setting file
        /// </summary>
        /// <param name="filename"></param>
        private void loadCALLEDORJob(string filename)
        {   

            XmlDocument scheduleJobSettingDocument = new XmlDocument();
            // With no resolver, external DTDs and entities named in the file are not fetched.
            scheduleJobSettingDocument.XmlResolver = null;

            // The file is parsed before the lock is taken; a missing or malformed file throws out
            // of the constructor.
            scheduleJobSettingDocument.Load(filename);

            lock (m_jobCollectionLock)
            {
                // The collection is created only here, so the add and remove methods rely on this
                // load having run.
                m_jobCollection = new CALLEDORJobCollection();

                //create the list of jobs ,***ex: purger, scanningMon, alertMon, heart beat, *** 
                XmlNodeList jobNodes = scheduleJobSettingDocument.SelectNodes(JOB_INFO_XPATH_Job_Nodes);


                // Each Job's steps are built and linked before its Schedule is checked, so an
                // invalid step throws even in a job that is then skipped.
                foreach (XmlNode jobNode in jobNodes)
                {
                    //create several jobsteps;
                    XmlNodeList jobSteps = jobNode.SelectNodes(JOB_INFO_XPATH_JobStep);

                    //Create the steps, and stores them in CALLEDORJobStepCollection
                    CALLEDORJobStepCollection stepCollection = loadCALLEDORJobSteps(jobSteps);
                    //Make the steps string together
                    stepCollection.ConnectJobSteps();
  
                    //TimerInterval is decided by the list of "Schedule" nodes inside every "Job"
                    XmlNodeList scheduleNodes = jobNode.SelectNodes(JOB_INFO_XPATH_Schedule);

                    // A Job with no Schedule element is dropped; when there are several, only the
                    // first one is read.
                    if (scheduleNodes.Count == 0) //without scheduling
                        continue;

                    // interval wins over start_time when both are present, and a Schedule with
                    // neither attribute is skipped without notice.
                    if (scheduleNodes[0].Attributes[JOB_INFO_ATTRIBUTE_interval] != null)
                    {
                        //create records the job info and schedule infomation of one job
                        TimeSpan interval = new TimeSpan(0, 0, int.Parse(scheduleNodes[0].Attributes[JOB_INFO_ATTRIBUTE_interval].Value));
                        // The interval attribute is a count of seconds, e.g. 600 for ten minutes.
                        CALLEDORJob job = new CALLEDORJob(stepCollection, new CALLEDORSchedule(interval));

                        // A missing name or start attribute throws here and aborts the whole load;
                        // start is the step ID the job begins from.
                        job.Name = jobNode.Attributes[JOB_INFO_ATTRIBUTE_name].Value;
                        job.StartStepID = int.Parse(jobNode.Attributes[JOB_INFO_ATTRIBUTE_start].Value);

                        m_jobCollection.Add(job);
                    }
                    else if (scheduleNodes[0].Attributes[JOB_INFO_ATTRIBUTE_start_time] != null)
                    {
                        //create records the job info and schedule infomation of one job
                        TimeSpan interval = new TimeSpan(24, 0, 0);

                        // A start_time job repeats every 24 hours: with 03:00:00 already passed at
                        // 10:00, innerStart finds 7 h elapsed and waits 17 h, until 03:00 the next
                        // day.
                        CALLEDORJob job = new CALLEDORJob(stepCollection, new CALLEDORSchedule(interval, scheduleNodes[0].Attributes[JOB_INFO_ATTRIBUTE_start_time].Value));
                        job.Name = jobNode.Attributes[JOB_INFO_ATTRIBUTE_name].Value;
                        job.StartStepID = int.Parse(jobNode.Attributes[JOB_INFO_ATTRIBUTE_start].Value);

                        m_jobCollection.Add(job);
                    }

                }
            }
        }

        /// <summary>
        /// Load job steps in xml to CALLEDORJobStepCollection
        /// </summary>
        /// <param name="jobStepNodes">Steps to do a job list</param>
        private CALLEDORJobStepCollection loadCALLEDORJobSteps(XmlNodeList jobStepNodes)
        {
            // Steps are keyed by their id attribute, so they run in ID order rather than file
            // order, and a repeated id throws from Add.
            CALLEDORJobStepCollection stepCollection = new CALLEDORJobStepCollection();

            //jobStepNodes contain several Job steps
            foreach (XmlNode jobStepNode in jobStepNodes)
            {
                // type is a number cast to CALLEDORJobStepType; a value the factory does not build
                // throws ArgumentOutOfRangeException from Create.
                CALLEDORJobStepType jobType = (CALLEDORJobStepType)int.Parse(jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_type].Value);

                //if jobStepNode has timeout  
                int timeout = DEFAULT_SQL_CMD_TIMEOUT;
                if (jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_timeout] != null)
                {
                    string stimeout = jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_timeout].Value;
                    // TryParse sets timeout to 0 when it fails, so the value is reset to the
                    // default after the warning.
                    if (!int.TryParse(stimeout, out timeout))
                    {
                        Logger.Instance.Warn("Invalid timeout value (" + stimeout + "), set 30 sec as default value");
                        timeout = DEFAULT_SQL_CMD_TIMEOUT;
                    }
                }

                //parse result out
                CALLEDORJobStepCommand stepCommand = new CALLEDORJobStepCommand();
                // The element text, such as a stored procedure name in a CDATA section, becomes
                // the command.
                stepCommand.Command = jobStepNode.InnerText;
                stepCommand.Timeout = timeout;

                //create class object, especially functional type
                CALLEDORJobStep step = m_jobStepCreater.Create(jobType, stepCommand);
                step.StepID = int.Parse(jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_id].Value);
                step.Name = jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_name].Value;
                // Both action attributes are required numbers; setting them installs the terminal
                // invoker for the quit actions.
                step.OnFailureAction = (CALLEDORJobStepAction)int.Parse(jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_on_fail_action].Value);
                step.OnSuccessAction = (CALLEDORJobStepAction)int.Parse(jobStepNode.Attributes[JOB_INFO_ATTRIBUTE_on_success_action].Value);

                stepCollection.Add(step.StepID, step);

            }

            return stepCollection;

        }
    };





}

/* Example of ScheduleJobSetting.xml*/
/*
<ScheduleJobSetting>
  <Job name="Purger dataexpiredtime" index="0" start="1" comment="Purge expired data">
    <JobStep id="1" name="DataPurgingExpiredTime" on_success_action="2" on_fail_action="2" success_exit_code="1" type="2" timeout="300">
      <![CDATA[dbo.sp_CALLEDOR_DataPurgingExpiredTime_FromConfiguration]]>
    </JobStep>
    <Schedule interval="600">
    </Schedule>
  </Job>
</ScheduleJobSetting>
*/
