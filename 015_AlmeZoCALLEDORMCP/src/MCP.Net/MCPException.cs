using System;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// MCP 操作异常类。
    /// </summary>
    public class MCPException : Exception
    {
        /// <summary>
        /// 初始化 MCPException 类的新实例
        /// </summary>
        public MCPException(string msg) : base(msg) { }
        /// <summary>
        /// 初始化 MCPException 类的新实例
        /// </summary>
        public MCPException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    /// <summary>
    /// CALLEDOR 执行操作不成功异常类。
    /// </summary>
    /// <remarks>
    /// 组件主动计算收到 CALLEDOR 返回的错误信息。
    /// </remarks>
    public class CalledorOperationUnsuccessException : MCPException
    {
        /// <summary>
        /// Set only by the constructor and never changed afterwards.
        /// </summary>
        int m_CalledorErrorCode;
        /// <summary>
        /// 初始化 CalledorOperationUnsuccessException 类的新实例
        /// </summary>
        public CalledorOperationUnsuccessException(string msg, int calledorErrorCode)
            : base(msg)
        {
            m_CalledorErrorCode = calledorErrorCode;
        }

        /// <summary>
        /// Holds the code passed in at construction, so a caller that catches MCPException can test
        /// for this type and read the code.
        /// </summary>
        public int CALLEDORErrorCode
        {
            get { return m_CalledorErrorCode; }
        }
    }

    /// <summary>
    /// CALLEDOR 消息内容格式异常类
    /// </summary>
    /// <remarks>
    /// 当接收到 CALLEDOR 返回的消息无法解析时，抛出此异常
    /// </remarks>
    public class IllFormatException : MCPException
    {
        /// <summary>
        /// 初始化 IllFormatException 类的新实例
        /// </summary>
        public IllFormatException(string msg) : base(msg) { }
        /// <summary>
        /// 初始化 IllFormatException 类的新实例
        /// </summary>
        public IllFormatException(string msg, Exception innerException) : 
            base(msg, innerException) { }
    }

    /// <summary>
    /// A call that the library's own code must never make (e.g. joining elements of different ids).
    /// </summary>
    public class FatalException : MCPException
    {
        /// <summary>
        /// Derives from MCPException, so a handler that catches MCPException also catches this.
        /// </summary>
        public FatalException(string msg) : base(msg) { }
    }
}
