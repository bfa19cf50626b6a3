/*
 * Builds the job configuration from a settings file, then starts or stops every job through it.
 * The constructor may swap the shared logger before loading, and Dispose only calls Stop.
 */
using System;
using log4net;
using System.Reflection;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.JobEngine
{
    public class CALLEDORJobEngine : IDisposable
    {
        #region Members

        private CALLEDORScheduleJobInfo m_jobInfo;

        #endregion

        #region Properity
        public CALLEDORScheduleJobInfo JobInfo
        {
            get { return m_jobInfo; }
        }
        #endregion

        // Separate JOB files for sCloud Service
        public static String ScheduleJobSetting = "ScheduleJobSetting.xml";
        /// <summary>
        /// The constructor takes its own filename and does not read these fields.
        /// </summary>
        public static String sCloudScheduleJobSetting = "sCloudScheduleJobSetting.xml"; 

        public CALLEDORJobEngine(string filename, IConnectionPool connPool, Assembly classStepAssembly, ILog log)
        {
            // A null log leaves the current shared logger in place.
            if (log != null)
                AlmeZo.CALLEDOR.JobEngine.Logger.SetInstance(log);
            
            // Job info receives this assembly plus the caller's assembly for class-based steps.
            m_jobInfo = new CALLEDORScheduleJobInfo(filename, System.Reflection.Assembly.GetExecutingAssembly(), classStepAssembly, connPool);
        }

        #region Public methods

        public void Start()
        {
            m_jobInfo.StartAllJobs();
        }

        public void Stop()
        {
            m_jobInfo.StopAllJobs();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Stop();
        }

        #endregion
    }
}
