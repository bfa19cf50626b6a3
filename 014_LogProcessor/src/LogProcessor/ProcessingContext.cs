/*
 * Holds per-processing state: a single local variable collection, created with the context and
 * returned by the property.
 */
namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class ProcessingContext
    {
        LocalVariableCollection m_localVars = new LocalVariableCollection();
        public ProcessingContext()
        {
        }

        public LocalVariableCollection LocalVariables
        {
            get { return m_localVars; }
        }
    }
}
