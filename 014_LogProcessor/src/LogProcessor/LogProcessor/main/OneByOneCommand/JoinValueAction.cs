/*
 * Appends the text of one message element, followed by the delimiter, to a named local variable in
 * the processing context, so repeated executions build a delimiter-terminated list; values "a"
 * then "b" with "," give "a,b,".
 */
using System;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class JoinValueAction : ICommand
	{
        public JoinValueAction(int slfId, string delimiter, string savedVariableName)
		{
			if (delimiter == null || savedVariableName == null) {
				throw new ArgumentNullException ();
			}
			m_slfId = slfId;
			m_delimiter = delimiter;
			m_variableName = savedVariableName;
		}

		public void Execute(ICommandArgs args)
		{
			// The cast throws InvalidCastException if the state is not a OneByOneCommandArgs.
			OneByOneCommandArgs state = (OneByOneCommandArgs)args.State;
			this.Run (args.MCPMessage, state.Connection, state.Context);
		}

		private void Run(Message mcpMsg, SqlConnection conn, ProcessingContext context)
        {
			if (mcpMsg == null || conn == null || context == null) {
				throw new ArgumentNullException ();
			}
            string value = this.getValue(mcpMsg);
			// The first execution creates the variable and later ones append to it.
			if (context.LocalVariables.ContainsKey (m_variableName)) {
				context.LocalVariables [m_variableName] += value + m_delimiter;
			} else {
				context.LocalVariables.Add (m_variableName, value + m_delimiter);
			}
        }
        private string getValue(Message mcpMsg)
        {
            if (mcpMsg.Elements.Contains(m_slfId))
            {
				return mcpMsg.Elements.GetById(m_slfId).GetString();
			}
			// When the element is missing, Default is used if it has been set; otherwise the
			// lookup fails with KeyNotFoundException.
			if (m_default != null) {
                return m_default;
            }
            throw new System.Collections.Generic.KeyNotFoundException("specified slf id does not exist: " + m_slfId);
        }

        #region properties
        public string Default
        {
            get
            {
                return m_default;
            }
            set
            {
                m_default = value;
            }
        }
        #endregion
        #region private fields
        readonly int m_slfId;
        readonly string m_delimiter;
        readonly string m_variableName;
        string m_default;
        #endregion
    }
}
