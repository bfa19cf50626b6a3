/*
 * Builds an unregister message for an entity GUID through native calls in
 * En_BlobConvertUtility.dll and writes it to a stream. The native library first prepares a header
 * for the AC_UNREGISTER action. A message handle then collects one field, the entity GUID under
 * SLF_ProductGUID. Both native buffers are copied into managed arrays and written header first,
 * then body. After that the handle and both buffers are released.
 */
namespace AlmeZo.CALLEDOR.Utilities.MCPUtility
{
    using log4net;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public class MCPUtilityHelper
    {
        public const int PRODUCT_ENTITY = 1;
        public const int ACCOUNT_ENTITY = 2;
        public const int DOMAIN_ENTITY = 3;
        /// <summary>
        /// The X_ codes tag how a pushed field value is encoded. GenUnRegisterCommand passes the
        /// literal 2, which equals X_WSTRING, for its string field.
        /// </summary>
        public const int X_WSTRING = 2;
        public const int X_BYTE = 3;
        public const int X_INT16 = 4;
        public const int X_UINT16 = 5;
        public const int X_INT32 = 6;
        public const int X_UINT32 = 7;
        public const int X_GROUP_START = 100;
        public const int X_GROUP_END = 101;
        public const int SLF_ProductGUID = 1001;

        private static readonly ILog m_log = LogManager.GetLogger(typeof(MCPUtilityHelper));

        // Methods
        public MCPUtilityHelper()
        {
        }

        [DllImport("En_BlobConvertUtility.dll", EntryPoint="En_Msg_CloseHandle")]
        public static extern int En_Msg_CloseHandle(IntPtr hHandle);

        [DllImport("En_BlobConvertUtility.dll", EntryPoint="En_Msg_CreateHandle")]
        public static extern int En_Msg_CreateHandle(ref IntPtr hMsgHandle);

        [DllImport("En_BlobConvertUtility.dll", EntryPoint="En_Msg_FreeContent")]
        public static extern void En_Msg_FreeContent(IntPtr pContnet);

        [DllImport("En_BlobConvertUtility.dll", EntryPoint="En_Msg_GetContent")]
        public static extern int En_Msg_GetContent(IntPtr hHandle, ref IntPtr pContent, ref uint ubyteUsed);

        [DllImport("En_BlobConvertUtility.dll", EntryPoint="En_Msg_Prepare_Log_Header")]
        public static extern int En_Msg_Prepare_Log_Header(string szEntityGuid, BlobActionType type, ref IntPtr pContent, ref uint ubyteUsed);

        /// <summary>
        /// The caller owns writer. Exactly headerSize bytes and then bodySize bytes are appended,
        /// with no length prefix between them.
        /// </summary>
        public static void GenUnRegisterCommand(string strEntityGUID, BinaryWriter writer)
        {
            IntPtr msgHandle;
            IntPtr headerContent = IntPtr.Zero;
            IntPtr bodyContent = IntPtr.Zero;
            msgHandle = IntPtr.Zero;
            uint headerSize = 0;
            uint bodySize = 0;
            // The header gets its own native buffer and size, separate from the message handle
            // that builds the body.
            En_Msg_Prepare_Log_Header(strEntityGUID, BlobActionType.AC_UNREGISTER, ref headerContent, ref headerSize);
            En_Msg_CreateHandle(ref msgHandle);
            Push_BLOB_by_Format(msgHandle, 2, SLF_ProductGUID, strEntityGUID);
            En_Msg_GetContent(msgHandle, ref bodyContent, ref bodySize);
            // The sizes are cast to int for Marshal.Copy. A headerSize of 0, for example, yields
            // an empty array, so nothing is written for the header.
            byte[] headerBytes = new byte[headerSize];
            Marshal.Copy(headerContent, headerBytes, 0, (int)headerSize);
            byte[] bodyBytes = new byte[bodySize];
            Marshal.Copy(bodyContent, bodyBytes, 0, (int)bodySize);
            writer.Write(headerBytes);
            writer.Write(bodyBytes);
            // The native memory is released only after both copies, because Marshal.Copy reads
            // directly from those pointers.
            En_Msg_CloseHandle(msgHandle);
            En_Msg_FreeContent(bodyContent);
            En_Msg_FreeContent(headerContent);
        }

        [DllImport("En_BlobConvertUtility.dll", EntryPoint="Push_BLOB_by_Format")]
        public static extern void Push_BLOB_by_Format(IntPtr hHandle, int nFormat, int nFieldID, string szValue);
    }

    /// <summary>
    /// These values reach native code as plain integers through En_Msg_Prepare_Log_Header, so each
    /// member's number must stay as declared.
    /// </summary>
    public enum BlobActionType
    {
        AC_COMMAND_NOTIFY = 8,
        AC_COMMAND_QUERY = 1,
        AC_COMMAND_SEND = 7,
        AC_LOG = 2,
        AC_LOGOFF = 4,
        AC_LOGON = 3,
        AC_UNREGISTER = 5,
        AC_UPLOAD_PROFILE = 6,
        AC_VERIFY_CONNECTION = 9,
        AC_COMMAND_FILE_UPLOAD = 10,
        AC_CASCADING = 11
    }
}
