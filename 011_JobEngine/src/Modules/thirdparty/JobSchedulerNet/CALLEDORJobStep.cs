/*
 * Defines job steps as a chain of invokers. Each step does its work, then calls its success or
 * failure invoker with the same state. The terminal SuccessStep or FailureStep returns a fixed
 * result, which travels back up as the job's outcome. Steps start wired to those two terminals;
 * the action properties and ConnectJobSteps rewire them. ClassFunctionStep calls a reflected
 * method on a new instance of its class, and StoredProcedureStep calls DBExecutor.Invoke by
 * reflection.
 */
using System;
using System.Reflection;

using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.JobEngine
{
    public class ITMCMJobStepCollection : System.Collections.ObjectModel.Collection<ITMCMJobStep>
    {
    }

    /// <summary>
    /// Used as "SP" (Stored procedure)
    /// </summary>
    public class CALLEDORJobStepCommand
    {
        string m_command;
        /// <summary>
        /// Seconds, given to the SQL command timeout by stored procedure steps.
        /// </summary>
        int m_iCmdTimeout;
        /// <summary>
        /// Arguments for a function step's method, passed as they are to MethodInfo.Invoke; null
        /// suits a method with no parameters.
        /// </summary>
        object[] m_parameters;

        /// <summary>
        /// command = "AlmeZo.CALLEDOR.Logic::LicenseChecker.Hello"
        /// </summary>
        public string Command
        {
            set 
            { 
                m_command = value; 
            }
            get 
            { 
                return m_command; 
            }
        }


        public int Timeout
        {
            set
            {
                m_iCmdTimeout = value;
            }
            get
            {
                return m_iCmdTimeout;
            }
        }

        public object[] Parameters
        {
            set
            {
                m_parameters = value;
            }
            get
            {
                return m_parameters;
            }
        }
    }

    public abstract class CALLEDORJobStep : ITMCMJobStep
    {
        protected int m_stepID;
        protected string m_name = "";
        
        protected CALLEDORJobStepAction m_successAction;
        protected CALLEDORJobStepAction m_failedAction;
        protected JobStepInvoker m_onSuccessAction;
        protected JobStepInvoker m_onFailureAction;
        protected CALLEDORJobStepType m_jobStepType;
        protected CALLEDORJobStepCommand m_command;

        protected int m_success_exit_code;

        protected Type m_classType;
        protected MethodInfo m_methodInfo;

        /// <summary>
        /// Shared terminal steps built with the parameterless constructor, so their own invokers
        /// stay null; their Invoke never chains, so those invokers are never called.
        /// </summary>
        public static CALLEDORJobStep SuccessStep = new QuitAndReturnSuccess(null,null,null);
        public static CALLEDORJobStep FailureStep = new QuitAndReturnFailure(null,null,null);

        public CALLEDORJobStep()
        {

        }

        /// <summary>
        /// Until an action setter or ConnectJobSteps changes them, success ends at SuccessStep and
        /// failure at FailureStep.
        /// </summary>
        public CALLEDORJobStep(CALLEDORJobStepCommand command)
        {
            m_command = command;
            m_onFailureAction = new JobStepInvoker(FailureStep.Invoke);
            m_onSuccessAction = new JobStepInvoker(SuccessStep.Invoke);
        }

        /// <summary>
        /// Implementations do their work and then usually call InvokeNextAction, so the value
        /// returned is the one from the end of the chain.
        /// </summary>
        public abstract bool Invoke(object state);

        public int StepID
        {
        	get
            {
                return m_stepID;
            }
            set
            {
                m_stepID = value;
            }
        }

        public string Name
        {
            set
            {
                m_name = value;
            }
            get
            {
                return m_name;
            }
        }

        public CALLEDORJobStepAction OnSuccessAction
        {
            get
            {
                return m_successAction;
            }
            set
            {
                m_successAction = value; 
                // A quit action replaces the invoker at once, while GotoNextStep keeps the current
                // one until ConnectJobSteps overwrites it; a quit action set after connecting
                // therefore cuts the link to the next step.
                setAction(m_successAction, ref m_onSuccessAction);
            }
        }
        public CALLEDORJobStepAction OnFailureAction
        {
            get
            {
                return m_failedAction;
            }
            set
            {
                m_failedAction = value;
                setAction(m_failedAction, ref m_onFailureAction);
            }
        }

        public CALLEDORJobStepType JobStepType
        {
            get
            {
                return m_jobStepType;
            }
        }


        public CALLEDORJobStepCommand JobStepCommand
        {
            get
            {
                return m_command;
            }
        }

        public int SuccessExitCode
        {
            set
            {
                m_success_exit_code = value;
            }
            get
            {
                return m_success_exit_code;
            }
        }

        /// <summary>
        /// Gets or sets the invoker run when the step fails
        /// </summary>
        public JobStepInvoker OnFailure 
        {
            get 
            {
                return m_onFailureAction;
            }
            set
            {
                m_onFailureAction = value;
            }
        }

        /// <summary>
        /// Gets or sets the invoker run when the step succeeds
        /// </summary>
        public JobStepInvoker OnSuccess 
        {
            get 
            {
                return m_onSuccessAction;
            }
            set
            {
                m_onSuccessAction = value;
            }
        }
         
       
        /// <summary>
        /// Set the action on fail and the action on success in steps
        /// </summary>
        /// <param name="stepType">The step type that "on Success" and "on fail"</param>
        /// <param name="invoker">The invoker of this kind of step</param>
        private static void setAction(CALLEDORJobStepAction stepType, ref JobStepInvoker invoker)
        {
            // Only the two quit actions change the invoker; any other action value leaves it as it
            // is.
            switch (stepType)
            {
                case CALLEDORJobStepAction.QuitAndReturnFailure:
                    invoker = new JobStepInvoker(FailureStep.Invoke);
                    break;
                case CALLEDORJobStepAction.QuitAndReturnSuccess:
                    invoker = new JobStepInvoker(SuccessStep.Invoke);
                    break;

            }

        }
        /// <summary>
        /// Chains on the caller's thread, nesting one call per step, so the whole job runs inside
        /// the first step's Invoke and returns the terminal step's result.
        /// </summary>
        protected bool InvokeNextAction(bool bRet, object state)
        {
            if (bRet)
                return m_onSuccessAction(state);

            return m_onFailureAction(state);
        }


    }


    /// <summary>
    /// Terminal step that returns true without chaining, ending a job as a success.
    /// </summary>
    class QuitAndReturnSuccess : CALLEDORJobStep
    {
        public QuitAndReturnSuccess(CALLEDORJobStepCommand command, Type type, MethodInfo method)
        {
            m_jobStepType = CALLEDORJobStepType.QuitAndReturnSuccess;
        }
        public override bool Invoke(object state)
        {
            return true;
        }

    }
    /// <summary>
    /// Terminal step that returns false without chaining, ending a job as a failure.
    /// </summary>
    class QuitAndReturnFailure : CALLEDORJobStep
    {
        public QuitAndReturnFailure(CALLEDORJobStepCommand command, Type type, MethodInfo method)
        {
            m_jobStepType = CALLEDORJobStepType.QuitAndReturnFailure;
        }
        public override bool Invoke(object state)
        {
            return false;
        }

    }

    /// <summary>
    /// CALLEDORJobStepType.Fuction
    /// </summary>
    class ClassFunctionStep : CALLEDORJobStep
    {

        /// <summary>
        /// Separators for the command form "Namespace::Class.Method": the first split uses "::",
        /// the second ".".
        /// </summary>
        private static string[] sp_namespace = { "::" };
        private static string[] sp_function = { "." };

        object[] m_parameters;

        public ClassFunctionStep
            ( 
                CALLEDORJobStepCommand command, 
                Type type,
                MethodInfo method
            )
            : base(command)
        {
            if (command == null || type == null || method == null)
                throw new ArgumentNullException();

            m_jobStepType = CALLEDORJobStepType.Fuction;
            m_methodInfo = method;
            m_classType = type;
            m_parameters = command.Parameters;
        }
        /// <summary>
        /// A new instance is created on every run, so the class needs a public parameterless
        /// constructor, and instance fields do not carry over between runs.
        /// </summary>
        public override bool Invoke(object state)
        {
            try
            {
                object classInstance = Activator.CreateInstance(m_classType);
                // The method must return bool; any other return type fails this cast, and the
                // catch below treats that as a failed step.
                bool bRet = (bool)m_methodInfo.Invoke(classInstance, m_parameters);
                Logger.Instance.InfoFormat("Step \"{0}\" returns {1}", m_name, bRet ? "true" : "false");
                // This call sits inside the try, so an exception escaping later steps of the chain
                // is also caught here and sends this step down its failure path.
                return InvokeNextAction(bRet, state);

            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat("Exception @ running step: {0} which calls {1}.{2}", m_classType.Name, m_methodInfo.Name, m_name);
                Logger.Instance.ErrorFormat("Reason: {0}", e.ToString());
                return InvokeNextAction(false, state);
            }
         }

        /// <summary>
        /// command  = "AlmeZo.CALLEDOR.Logic::LicenseChecker.Hello"
        /// </summary>
        /// <param name="assembly">The assembly that the type located</param>
        /// <param name="command">Command to identify the class and method invoked</param>
        /// <param name="type">Return the type according to the parameter "command"</param>
        /// <param name="methodInfo">The method of the type</param>
        public static void GetAssemblyInfo(Assembly assembly, CALLEDORJobStepCommand command, ref Type type, ref MethodInfo methodInfo)
        {
            string ns = string.Empty;
            string callFunsHolder = string.Empty;
            string method = string.Empty;

            // For "AlmeZo.CALLEDOR.Logic::LicenseChecker.Hello" this split gives
            // "AlmeZo.CALLEDOR.Logic" and "LicenseChecker.Hello"; anything but two non-empty parts
            // throws.
            string[] namespaces = command.Command.Split(sp_namespace, StringSplitOptions.RemoveEmptyEntries);
            if (namespaces.Length != 2)
            {
                throw new ArgumentException("Invalid Arguments " + command);
            }

            ns = namespaces[0]; //Almezo.CALLEDOR.Logic
            string funcs = namespaces[1]; // LicenseChecker.Hello
            // The second part must split on "." into exactly two pieces, so "LicenseChecker.Hello"
            // gives class LicenseChecker and method Hello, and the class must sit directly in the
            // namespace before "::".
            namespaces = funcs.Split(sp_function, StringSplitOptions.RemoveEmptyEntries);
            if (namespaces.Length != 2)
            {
                throw new ArgumentException("Invalid Arguments " + command);
            }

            callFunsHolder = namespaces[0]; //LicenseChecker
            method = namespaces[1]; //Hello

            type = assembly.GetType(ns + "." + callFunsHolder);
            
            if (type == null)
                throw new Exception("Unable to find " + ns + "."+ callFunsHolder + " in assembly: " + assembly.FullName);
            
            // GetMethod by name alone finds only public methods and throws AmbiguousMatchException
            // if the name is overloaded.
            methodInfo = type.GetMethod(method);

            if (methodInfo == null)
                throw new Exception("Unable to find method " + method + " in " + callFunsHolder);
        }
    }

    /// <summary>
    /// CALLEDORJobStepType.StoredProcedure
    /// </summary>
    class StoredProcedureStep : CALLEDORJobStep
    {

        object[] m_parameters;

        public StoredProcedureStep
        (
            CALLEDORJobStepCommand command,
            Type type,
            MethodInfo method,
            IConnectionPool connpool
        ): base(command)
        {

            if (command == null || type == null || method == null || connpool == null)
                throw new ArgumentNullException();
            
            m_jobStepType = CALLEDORJobStepType.StoredProcedure;
            
            m_classType = type;
            m_methodInfo = method;

            //parameters of DBExecutor.Invoke
            m_parameters = new object[3];
            // The order matches DBExecutor.Invoke(string, IConnectionPool, int); command text and
            // timeout are copied here, so later changes to the command object do not reach this
            // step.
            m_parameters[0] = command.Command;
            m_parameters[1] = connpool;
            m_parameters[2] = command.Timeout;

        }



        public override bool Invoke(object state)
        {
            bool bRet = false;
            // DBExecutor declares no constructor, so the implicit public one lets Activator create
            // it even though the class is not public.
            object classInstance = Activator.CreateInstance(m_classType);
            
            //invoke DBExecutor.Invoke
            bRet = (bool)m_methodInfo.Invoke(classInstance, m_parameters);
            
            Logger.Instance.InfoFormat("Step \"{0}\" returns {1}", m_name, bRet ? "true" : "false");
            
            // DBExecutor turns its own errors into false, so a failed procedure follows the
            // failure invoker like any other failed step.
            return InvokeNextAction(bRet, state);
        }
    }
}
