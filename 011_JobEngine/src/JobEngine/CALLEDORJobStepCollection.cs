/*
 * Holds a job's steps keyed and sorted by step ID, and links each step to the step with the next
 * higher ID, so that a job runs as a chain of invokers.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.JobEngine
{
    /// <summary>
    /// CALLEDORJobStepCollection stores the CALLEDORJobSteps
    /// </summary>
    public class CALLEDORJobStepCollection : SortedDictionary<int, CALLEDORJobStep>
    {
        /// <summary>
        /// Connect each job step to the next one where its OnSuccessAction/OnFailureAction is GotoNextStep
        /// </summary>
        public void ConnectJobSteps()
        {
            // The second enumerator stays one step ahead, so each pass pairs a step with its
            // successor: IDs 1, 2, 5 give the pairs (1,2) and (2,5). An empty collection returns
            // early, and the last step keeps the invokers it already had.
            IEnumerator<CALLEDORJobStep> stepEnumerator = Values.GetEnumerator();
            IEnumerator<CALLEDORJobStep> stepEnumerator2 = Values.GetEnumerator();
            if (!stepEnumerator2.MoveNext())
                return;

            while (stepEnumerator2.MoveNext() && stepEnumerator.MoveNext())
            {
                if (stepEnumerator.Current.OnSuccessAction == CALLEDORJobStepAction.GotoNextStep)
                {
                    stepEnumerator.Current.OnSuccess = new JobStepInvoker(stepEnumerator2.Current.Invoke);
                }

                if (stepEnumerator.Current.OnFailureAction == CALLEDORJobStepAction.GotoNextStep)
                {
                    stepEnumerator.Current.OnFailure = new JobStepInvoker(stepEnumerator2.Current.Invoke);
                }

            }
        }

    }
}
