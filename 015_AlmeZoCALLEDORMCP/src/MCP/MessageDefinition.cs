/*
 * Numeric codes written as the type field of every element and as the Action value of the request
 * header.
 */
using System;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Data type constants which are used in binary content serialization.
    /// </summary>
    public enum DataType
    {
        String = 1,
        WString = 2,
        Byte = 3,
        Int16 = 4,
        Uint16 = 5,
        Int32 = 6,
        Uint32 = 7,
        Int64 = 8,
        Uint64 = 9,
        GroupStart = 100,
        GroupEnd = 101,
        /// <summary>
        /// Marks MultiMsgElement in memory only. That class writes its child elements and never
        /// this code, and the parser rejects 500 as an unknown type.
        /// </summary>
        Multiple = 500,
    }

    public enum MessageAction
    {
        QueryCommand = 1,
        SendLog = 2,
        Logon = 3,
        Logoff = 4,
        Unregister = 5,
        UploadProfile = 6,
        SendCommand = 7,
        NotifyCommand = 8,
        VerifyConnection = 9,
        UploadCommandFile = 10,
        DoCascading = 11
    }
}
