/*
 * Tracks log-processing throughput and per-log processing time for one named instance in three
 * writable performance counters. The constructor creates the counters and zeroes them. The two
 * event handlers, one for a single message and one for a batch, both feed the same private update
 * routine. If creating the counters fails, every counter is nulled and later updates do nothing,
 * so a counter problem never stops log processing.
 */
using System.Diagnostics;
using System.Messaging;
using System;
namespace AlmeZo.CALLEDOR.LogProcessor.PerfMeasurement
{
    class LogProcessCounter
    {
        private PerformanceCounter m_rateCounter = null;
        private PerformanceCounter m_avgTimeCounter = null;
        private PerformanceCounter m_avgTimeBase = null;
        private String m_logName;
        /// <summary>
        /// Throws ArgumentNullException for a null instance name; any other failure while opening
        /// or zeroing the counters is only logged as a warning.
        /// </summary>
        public LogProcessCounter(String instanceName)
        {
            if (instanceName == null)
            {
                throw new System.ArgumentNullException();
            }
            try
            {
                m_logName = instanceName;
                m_rateCounter = new PerformanceCounter(PerfCounter.CategoryLogPerformance,
                        PerfCounter.NameOfLogProcessRate,
                        instanceName,
                        false);
                m_avgTimeCounter = new PerformanceCounter(PerfCounter.CategoryLogPerformance,
                    PerfCounter.NameOfAvgLogProcessTime,
                    instanceName,
                    false);
                m_avgTimeBase = new PerformanceCounter(PerfCounter.CategoryLogPerformance,
                    PerfCounter.NameOfAvgLogProcessTimeBase,
                    instanceName,
                    false);
                m_rateCounter.RawValue = m_avgTimeBase.RawValue = m_avgTimeCounter.RawValue = 0;
            }
            catch (Exception e)
            {
                // All three are nulled together because updateCounter needs every counter to be
                // present, so a partial set is never updated.
                m_rateCounter = m_avgTimeBase = null;
                m_avgTimeCounter = null;
                Logger.Instance.Warn("Unable to create log process counters for "+instanceName, e);
            }
        }

        /// <summary>
        /// The sender and message are ignored; each call counts as exactly one processed log.
        /// </summary>
        public void OnLogProcessed(object sender, Message msg, long ticks)
        {
            updateCounter(ticks, 1);
        }

        /// <summary>
        /// The rate and base counters grow by count while the time counter grows by ticks, so the
        /// average time per log is ticks over count. For example, a batch of 5 logs taking 1000
        /// ticks adds 5, 1000 and 5. Update errors are logged and not thrown.
        /// </summary>
        private void updateCounter(long ticks,int count)
        {
            try
            {
                if (m_rateCounter != null
                    && m_avgTimeCounter != null
                    && m_avgTimeBase != null)
                {
                    m_rateCounter.IncrementBy(count);
                    m_avgTimeCounter.IncrementBy(ticks);
                    m_avgTimeBase.IncrementBy(count);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Unable to update performance counter for " +m_logName, e);
            }
        }

        public void OnBatchLogProcessed(object sender, int count, long ticks)
        {
            updateCounter(ticks, count);
        }
    }
}
