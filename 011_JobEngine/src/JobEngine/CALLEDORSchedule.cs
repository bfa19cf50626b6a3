/*
 * Drives a one-shot System.Timers timer, either after a plain interval or aligned to a time of
 * day, and on each tick stops the timer, calls every subscribed observer, then re-arms through
 * Start unless Recycled is set. Start recomputes the delay before each tick, so specific-time
 * schedules realign every cycle instead of drifting. Subclasses change the alignment by overriding
 * innerStart, which reads m_specificTime and sets m_sysTimer.
 */
using System;
using System.Timers;

namespace AlmeZo.CALLEDOR.JobEngine
{
    public class CALLEDORSchedule : ISubject, ITimer, IDisposable
    {
       
        protected TimeSpan m_interval;
        /// <summary>
        /// Hour, minute and second of the start time; it stays null for interval-only schedules,
        /// which makes innerStart return false.
        /// </summary>
        protected int[] m_specificTime;
       

        private object m_lock = new object();
        protected System.Timers.Timer m_sysTimer = new System.Timers.Timer();

        private NotifyObserverHandler m_notifyObserver;

        private bool m_recycled;

        public CALLEDORSchedule(TimeSpan interval)
        {
            m_sysTimer.Elapsed += new System.Timers.ElapsedEventHandler(SysTimer_Elapsed);
            m_interval = interval;
           }
     
        public CALLEDORSchedule(TimeSpan interval, string specificTime)
            : this(interval)
        {
            //HH:mm:ss
            string[] st = specificTime.Split(new char[1] { ':' });
            // Expects "HH:mm:ss": fewer than three parts or a non-number throws here, and building
            // todayHour below throws for values outside a clock time, such as hour 24.
            int hour = int.Parse(st[0]);
            int minute = int.Parse(st[1]);
            int second = int.Parse(st[2]);

            DateTime today = DateTime.Now;
            DateTime todayHour = new DateTime(today.Year, today.Month, today.Day, hour, minute, second);

            m_specificTime = new int[3] { hour, minute, second };
        }

        public bool Recycled
        { 
            set
            {
                m_recycled = value;
            }
            get
            {
                return m_recycled;
            }
        }
        
        public TimeSpan Interval
        {
            get
            {
                return m_interval;
            }
        }

        public void Dispose()
        {
            m_sysTimer.Dispose();
        }

        public event NotifyObserverHandler NotifyObserverHandler
        {
            add
            {
                lock (m_lock)
                {
                    m_notifyObserver += value;
                }

            }
            remove
            {
                lock (m_lock)
                {
                    m_notifyObserver -= value;
                }
            }
        }
        public void NotifyObserver(object sender)
        {
           
            if (m_notifyObserver != null)
            {
                m_notifyObserver(sender);
            }
        }

        protected virtual bool innerStart()
        {
             if (m_specificTime != null)
            {
                DateTime today = DateTime.Now;
                DateTime todayHour = new DateTime(today.Year, today.Month, today.Day, m_specificTime[0], m_specificTime[1], m_specificTime[2]);

                // Once today's start time has passed, the next slot is now plus the unused part of
                // the interval: start 08:00:00, interval 600 s and now 08:03:20 give 200 s
                // elapsed, so the next tick is at 08:10:00, 400 s away.
                if(today > todayHour)
                    todayHour = today + m_interval - new TimeSpan(0, 0, Convert.ToInt32((today - todayHour).TotalSeconds % m_interval.TotalSeconds));
               
                m_sysTimer.Interval = (todayHour - today).TotalMilliseconds;

                m_sysTimer.Start(); 
                return true;
            }
             
            return false;
        }

        public void Start()
        {
            if (false == innerStart())
            {
                m_sysTimer.Interval = m_interval.TotalMilliseconds;
                m_sysTimer.Start();
            }
        }

        public void StartAtOnce()
        {
            if (false == innerStart())
            {
                // With no specific time, the first tick comes after 5 s instead of a full
                // interval; later ticks re-arm through Start.
                m_sysTimer.Interval = new TimeSpan(0, 0, 5).TotalMilliseconds;
                m_sysTimer.Start();
            }
        }

        public void Stop()
        {
            m_sysTimer.Stop();
        }

        public void Kill()
        {
            // Recycled is set before stopping so that a tick already inside SysTimer_Elapsed does
            // not re-arm the timer.
            Recycled = true;
            Stop();
            
        }

        /// <summary>
        /// Arms a plain interval directly and skips the specific-time alignment for this tick; the
        /// ticks after it go through Start again.
        /// </summary>
        public void Restart(TimeSpan interval)
        {
            m_interval = interval;
            m_sysTimer.Interval = m_interval.TotalMilliseconds;
            m_sysTimer.Start();
        }

        private void SysTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped first so the next tick cannot fire while observers are still
            // running; Start computes the following delay afterwards.
            m_sysTimer.Stop();

            this.NotifyObserver(sender);
            if (!Recycled)
            {
                this.Start();
            }
        }

        
    }
}
