/*
 * Factory contract that turns a step command into either a class-function step or a
 * stored-procedure step.
 */
namespace AlmeZo.CALLEDOR.JobEngine
{
    #region IJobStepFactory Interface

    public interface IJobStepFactory
    {
        CALLEDORJobStep CreateClassFunctionStep(CALLEDORJobStepCommand command);      

        CALLEDORJobStep CreateStoredProcedureStep(CALLEDORJobStepCommand command);
    }
    #endregion
}
