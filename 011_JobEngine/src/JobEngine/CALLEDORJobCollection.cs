/*
 * A list of jobs that adds nothing beyond Collection<T>.
 */
using System.Collections.ObjectModel;

namespace AlmeZo.CALLEDOR.JobEngine
{
    public class CALLEDORJobCollection : Collection<CALLEDORJob>
    {
        public CALLEDORJobCollection()
        {
        }
    }
}
