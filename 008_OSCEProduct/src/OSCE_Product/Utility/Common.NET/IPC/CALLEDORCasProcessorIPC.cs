using System;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Requests to the CAS (cascading) processor (024 ReportUtility). IsCascadingChild: request 8801; reply 8802,
    /// Int32 return, then on success Int32 1 when this server is a child of another.
    /// </summary>
    public class CALLEDORCasProcessorIPC : IPCClient
    {
        public const UInt16 IS_CASCADING_CHILD = 8801;

        public bool IsCascadingChild(int port)
        {
            IPCBufferReader reply = new IPCBufferReader(Request(port, IS_CASCADING_CHILD));
            reply.PopUInt16();
            return reply.PopInt32() == 0 && reply.PopInt32() == 1;
        }
    }
}
