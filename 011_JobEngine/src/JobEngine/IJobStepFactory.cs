/*
 * Turns a step type and a command into a runnable CALLEDORJobStep. Function steps get a class and
 * method resolved by reflection from the class step assembly. Stored procedure steps share one
 * DBExecutor type and Invoke method, resolved at construction, together with the connection pool.
 */
using System;
using AlmeZo.CALLEDOR.Utilities.DB;


namespace AlmeZo.CALLEDOR.JobEngine
{
    /// <summary>
    /// Currently, creates:
    /// JobStepType.Fuction: ClassFunctionStep, with its type and method found by Reflection in the class step assembly
    /// JobStepType.StoredProcedure: StoredProcedureStep, with DBExecutor from the stored procedure assembly
    /// </summary>
    public interface IJobStepFactory
    {
        CALLEDORJobStep Create(CALLEDORJobStepType jobStepType, CALLEDORJobStepCommand command);
    }

    public class JobStepFactory : IJobStepFactory
    {
        public const string CURRENT_NAMESPACE = "AlmeZo.CALLEDOR.JobEngine";
        public const string STOREDPROCEDURE_CLASS = "DBExecutor";
        public const string STOREDPROCEDURE_INVOKE_METHOD = "Invoke";

        System.Reflection.Assembly m_classStepAssembly;
        System.Type m_SPClass;
        System.Reflection.MethodInfo m_SPMethodInfo;
        IConnectionPool m_connPool;
        public JobStepFactory
            (
                System.Reflection.Assembly storedProcAssembly,
                System.Reflection.Assembly classStepAssembly,
                IConnectionPool connPool
            )
        {
            if (storedProcAssembly == null || classStepAssembly == null || connPool == null)
                throw new ArgumentNullException();

            m_classStepAssembly = classStepAssembly;
            // The executor is looked up by full name in storedProcAssembly, and the result is used
            // directly, so the type has to exist there.
            m_SPClass = storedProcAssembly.GetType(CURRENT_NAMESPACE + "."+STOREDPROCEDURE_CLASS);
            m_SPMethodInfo = m_SPClass.GetMethod(STOREDPROCEDURE_INVOKE_METHOD);
            m_connPool = connPool;
        }

        /// <summary>
        /// Only Fuction and StoredProcedure are built; any other value, including the two quit
        /// types, throws with the numeric value in the message.
        /// </summary>
        public CALLEDORJobStep Create(CALLEDORJobStepType jobStepType, CALLEDORJobStepCommand command)
        {
            switch (jobStepType)
            {
                case CALLEDORJobStepType.Fuction:
                    return CreateClassFunctionStep(command);
                case CALLEDORJobStepType.StoredProcedure:
                    return CreateStoredProcedureStep(command);
                default:
                    throw new ArgumentOutOfRangeException("Unknown job type: " + (int)jobStepType + ". Check ScheduleJobSetting.xml.");
            }
        }

        public CALLEDORJobStep CreateClassFunctionStep(CALLEDORJobStepCommand command)
        {
            System.Type type = null;
            System.Reflection.MethodInfo methodInfo = null;
            // The command is resolved on every call, so each function step holds its own type and
            // method, and a bad command throws here.
            ClassFunctionStep.GetAssemblyInfo(m_classStepAssembly, command, ref type, ref methodInfo);

            return new ClassFunctionStep(command, type, methodInfo);
        }

        public CALLEDORJobStep CreateStoredProcedureStep(CALLEDORJobStepCommand command)
        {
            // Stored procedure steps differ only in command and timeout; the reflected executor
            // and the pool are shared.
            return new StoredProcedureStep(command, m_SPClass, m_SPMethodInfo, m_connPool);
        }
    }
}
