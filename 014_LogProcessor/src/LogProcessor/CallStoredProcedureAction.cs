/*
 * Runs one configured stored procedure per execution and fills each parameter from a registered
 * binding. AddParamBinding declares each parameter once, as a name-and-type template kept in step
 * with its binding. Execute then builds a fresh command on the connection carried in the
 * arguments' state and copies the templates into it. Each binding sets its parameter's value, and
 * Execute waits for the procedure to finish.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class CallStoredProcedureAction : ICommand
    {
        private readonly String m_procedureName;
        /// <summary>
        /// m_paramBindings and m_parameters are filled together, one entry each per AddParamBinding
        /// call, so their entries correspond by position.
        /// </summary>
        private readonly List<IParameterBinding> m_paramBindings = new List<IParameterBinding>();
        private readonly List<SqlParameter> m_parameters = new List<SqlParameter>();

        public CallStoredProcedureAction(String procedureName)
        {
            if (procedureName == null)
            {
                throw new ArgumentNullException();
            }
            m_procedureName = procedureName;
        }

        public void AddParamBinding(SqlDbType dbType, IParameterBinding binding)
        {
            if (binding == null)
            {
                throw new ArgumentNullException();
            }
            SqlParameter param = new SqlParameter(binding.ParameterName, dbType);
            m_parameters.Add(param);
            m_paramBindings.Add(binding);
        }

        public string Procedure
        {
            get
            {
                return m_procedureName;
            }
        }

        public void Execute(ICommandArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException();
            }
            try
            {
                // State must be a OneByOneCommandArgs; any other type throws a cast error, which
                // the catch below wraps.
                OneByOneCommandArgs myArgs = (OneByOneCommandArgs)args.State;
                using (SqlCommand cmd = new SqlCommand(m_procedureName, myArgs.Connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    foreach (SqlParameter arg in m_parameters)
                    {
                        // A new SqlParameter is made for each call because a SqlParameter can
                        // belong to only one command's parameter collection at a time.
                        cmd.Parameters.Add(new SqlParameter(arg.ParameterName, arg.SqlDbType));
                    }

                    SqlParameter param;

                    foreach (IParameterBinding binding in m_paramBindings)
                    {
                        // The lookup uses the binding's own name, which matches the template added
                        // together with it.
                        param = cmd.Parameters[binding.ParameterName];
                        binding.BindParameter(param, args);
                    }

                    // Calling End right after Begin blocks until the procedure completes.
                    cmd.EndExecuteNonQuery(cmd.BeginExecuteNonQuery());
                }

            }
            catch (Exception exp)
            {
                // Every failure, including cast and binding errors, is rethrown with the procedure
                // name, keeping the original as the inner exception.
                throw new Exception("Unable to execute stored procedure: " + Procedure, exp);
            }
        }
    }

}
