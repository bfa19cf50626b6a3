/*
 * Ties a set of steps to a schedule so that each schedule notification runs the job. The
 * constructor subscribes OnNotify to the schedule, and OnNotify calls Run, logs the result and
 * catches any exception. Run looks up the step keyed by StartStepID and invokes it with null
 * state; that step's result becomes the job's result. ScheduleStop sets a stop flag, so
 * notifications that arrive afterwards skip the steps.
 */
using System;

namespace AlmeZo.CALLEDOR.JobEngine
{
    public class CALLEDORJob : ITMCMJob, IObserver
    {
        #region Members

        private CALLEDORJobStepCollection m_jobSteps;
        private int m_startID;
        private CALLEDORSchedule m_schedule;
        private string m_name;
        private bool m_stopped;

        #endregion

        #region Constructors

        public CALLEDORJob(CALLEDORJobStepCollection jobSteps, CALLEDORSchedule schedule)
        {
            m_name = "(anonymous)";

            m_jobSteps = jobSteps;

            m_schedule = schedule;
            // The subscription happens here, so the schedule must not be null and each firing
            // reaches OnNotify from then on.
            m_schedule.NotifyObserverHandler += new NotifyObserverHandler(OnNotify);
        }

        #endregion

        #region Properity

        public CALLEDORJobStepCollection CALLEDORJobCollection
        {
            get { return m_jobSteps; }
        }

        public int StartStepID
        {
            get { return m_startID; }
            set { m_startID = value; }
        }

        public string Name
        {
            get { return m_name; }
            set{ m_name = value; }
        }

        public CALLEDORSchedule Schedule
        {
            get { return m_schedule; }
        }
        #endregion

        #region Public methods

        public void ScheduleRun()
        {
            m_schedule.Start();
            Logger.Instance.InfoFormat("Scheduled job {0} started.", m_name);
        }

        public void ScheduleRunAtOnce()
        {
            m_schedule.StartAtOnce();
            Logger.Instance.InfoFormat("Scheduled job {0} started.", m_name);
        }

        public void ScheduleStop()
        {
            // The flag is set before Kill, so any later notification returns early in Run instead
            // of invoking steps.
            m_stopped = true;
            m_schedule.Kill();
            Logger.Instance.InfoFormat("Scheduled job {0} killed.", m_name);
        }

        public void OnNotify(object sender)
        {   
            try
            {
                if (Run())
                {
                    Logger.Instance.InfoFormat("Scheduled job {0} is run successfully.", m_name);
                }
                else
                {
                    Logger.Instance.WarnFormat("Scheduled job {0} is run unsuccessfully.", m_name);
                }          
            }catch (Exception e){
                Logger.Instance.Error("Exception @ running scheduled job: " + m_name, e);
            }
        }

        public bool Run()
        {
            if (m_stopped)
            {
                Logger.Instance.InfoFormat("Scheduled job {0} is stopped. Skip invoking.", m_name);
                // A stopped job reports success, so OnNotify logs it as a successful run rather
                // than a warning.
                return true;
            }

            CALLEDORJobStep step;
            // StartStepID defaults to 0 if never set; when no step has that key, the job logs an
            // error and returns false.
            int stepID = m_startID;
     
            if (m_jobSteps.TryGetValue(stepID, out step))
            {
                // Only the start step is invoked here, and its return value becomes the job's
                // result.
                return step.Invoke(null);
            }
            else
            {
                Logger.Instance.ErrorFormat("Unable to get step({0}) in scheduled job {1}. Check ScheduleJobSetting.xml"
                        , m_startID, m_name);
                return false;
            }
        }
        #endregion
    }
}
