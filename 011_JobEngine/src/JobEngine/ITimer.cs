/*
 * Timer contract to start, stop, or restart with a given interval.
 */
using System;


namespace AlmeZo.CALLEDOR.JobEngine
{
    #region ITimer Interface
    public interface ITimer
    {
        void Start();
        void Stop();
        void Restart(TimeSpan span);
    }
    #endregion
}
