using System;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Report requests (022 ReportDeliverer, 024 ProfileWrapper and ReportUtility). Requests 8701 (user list),
    /// 8703 (reload the CM 2.5/3.0 schedules), 8705 (reload the CM 5.0 schedules), 8707 (upload the delete list);
    /// each reply is its UInt16 reply id and an Int32 return, and for 8701 on success a UTF-16 string of XML.
    /// </summary>
    public class CALLEDORReportServerIPC : IPCClient
    {
        public const UInt16 QUERY_USER_INFO = 8701;
        public const UInt16 RELOAD_OLD_REPORT_SCHEDULE = 8703;
        public const UInt16 RELOAD_NEW_REPORT_SCHEDULE = 8705;
        public const UInt16 DELETE_REPORT_AT_SERVER = 8707;

        public string QueryUserInfo(int port, string strUsers)
        {
            IPCBufferReader reply = new IPCBufferReader(Request(port, QUERY_USER_INFO, strUsers));
            reply.PopUInt16();
            return reply.PopInt32() == 0 ? reply.PopUnicodeStr() : "";
        }

        public int ReloadOldReportSchedule(int port)
        {
            return Return(Request(port, RELOAD_OLD_REPORT_SCHEDULE));
        }

        public int ReloadNewReportSchedule(int port)
        {
            return Return(Request(port, RELOAD_NEW_REPORT_SCHEDULE));
        }

        public int DeletetReportAtServer(int port)
        {
            return Return(Request(port, DELETE_REPORT_AT_SERVER));
        }

        private static int Return(byte[] buffer)
        {
            IPCBufferReader reply = new IPCBufferReader(buffer);
            reply.PopUInt16();
            return reply.PopInt32();
        }
    }
}
