/*
 * Schedules a run at a fixed time of day that repeats every given number of days, overriding only
 * how the first delay of each cycle is computed.
 */
using System;
using System.Timers;

namespace AlmeZo.CALLEDOR.JobEngine
{
    public class CALLEDORSpecificSchedule : CALLEDORSchedule
    {
        int days_;

        public CALLEDORSpecificSchedule(string specificTime, int days)
            : base((DateTime.Now - DateTime.Now.AddDays(days)), specificTime)
        {
            days_ = days;
        }
       

       
        protected override bool innerStart()
        {
            if (m_specificTime != null)
            {
                DateTime today = DateTime.Now;
                DateTime hourOfDays = new DateTime(today.Year, today.Month, today.Day, m_specificTime[0], m_specificTime[1], m_specificTime[2]);

                // At or after today's time, the run moves days days ahead: time 02:00:00, days 7
                // and now 10:00 give 02:00 a week later.
                if (today >= hourOfDays)
                    hourOfDays = hourOfDays.AddDays(days_);

                m_sysTimer.Interval = (hourOfDays - today).TotalMilliseconds;

                m_sysTimer.Start();
                return true;
            }
            return false;
        }
       
    }
}
