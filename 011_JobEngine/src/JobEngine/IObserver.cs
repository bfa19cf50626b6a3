/*
 * Callback contract; CALLEDORJob implements it to run when notified.
 */
using System;

namespace AlmeZo.CALLEDOR.JobEngine
{
    #region IObserver Interface

    public interface IObserver
    {
        void OnNotify(object sender);
    }
    #endregion

}
