using AlmeZo.CALLEDOR.Utilities;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
	/// <summary>
	/// Const values are copied into callers at build time, so a changed port reaches a caller only
	/// after that caller is rebuilt.
	/// </summary>
	public class BasePort
	{	
		// #port for command processor
		// provide such "talk to" service for console/agent, etc.
		public const int PORT_BASE_CMD_PROCESSOR = 21001;
    }
}
