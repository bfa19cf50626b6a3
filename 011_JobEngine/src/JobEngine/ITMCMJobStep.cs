/*
 * Step contract: Invoke runs the step with opaque state and reports success, while OnSuccess and
 * OnFailure hold invokers of the same delegate shape.
 */
using System;

namespace AlmeZo.CALLEDOR.JobEngine
{
    #region JobStepInvoker Delegate

    public delegate bool JobStepInvoker(object state);
    #endregion

    #region ITMCMJobStep Interface

    public interface ITMCMJobStep
    {
        JobStepInvoker OnFailure { get; set; }
        JobStepInvoker OnSuccess { get; set; }
        bool Invoke(object state);
    }
    #endregion
}
