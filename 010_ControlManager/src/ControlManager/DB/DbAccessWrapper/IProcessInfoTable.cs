using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// The CALLEDOR processes and their IPC ports, by process name (tb_ProcessInfo).
    /// </summary>
    public interface IProcessInfoTable
    {
        Dictionary<string, ProcessInfoTable.ProcessInfo> ProcessesInfo { get; }
    }
}
