namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Members after Base number on from it: SC_UNLOAD_REQUEST is 2301, up to
    /// SC_QUERY_PROCESS_ID_REPLY at 2304. Inserting a member shifts every later value.
    /// </summary>
    public enum SystemInternalMessage
    {
        // System Internal Message
        Base = 2300, // avoid conflict with public

        /// <summary>
        /// Notify a process terminating itself.
        /// </summary>
        SC_UNLOAD_REQUEST,

        /// <summary>
        /// reply terminal request
        /// </summary>
        SC_UNLOAD_REPLY,

        /// <summary>
        /// Request to get the process ID of a process.
        /// </summary>
        SC_QUERY_PROCESS_ID_REQUEST,

        /// <summary>
        /// Reply a process with its process ID.
        /// </summary>
        SC_QUERY_PROCESS_ID_REPLY
    };
}
