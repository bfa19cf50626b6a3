/*
 * Shared definitions: the observer callback signature, what a step does next, and the kinds of
 * step.
 */
using System;

namespace AlmeZo.CALLEDOR.JobEngine
{
    #region NotifyObserver Handler

    public delegate void NotifyObserverHandler(object sender);
    #endregion

    #region Step Action Defintion

    public enum CALLEDORJobStepAction 
    { 
        GotoNextStep = 1, 
        QuitAndReturnSuccess = 2, 
        QuitAndReturnFailure = 3 
    };
    #endregion

    #region Step Type Defintion

    public enum CALLEDORJobStepType 
    {
        Fuction = 1,
        StoredProcedure = 2,
        /// <summary>
        /// The quit kinds use values well apart from the runnable kinds 1 and 2.
        /// </summary>
        QuitAndReturnSuccess = 10000,
        QuitAndReturnFailure = 10001
    }
    #endregion
}
