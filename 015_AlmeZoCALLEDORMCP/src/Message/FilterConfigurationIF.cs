using System;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// This enum indicates the sending mode of C.P.M. Messages.
    /// </summary>
    /// <remarks>
    /// <para>Sync: the caller waits for the response of the C.P.M. message.</para>
    /// <para>Asycn: the caller receives an async result and does not wait for the response.</para>
    /// </remarks>
    public enum MsgMode
    {
        Sync = 0,
        Asycn = 1
    }

    /// <summary>
    /// This interface is used to preprocess outgoing C.P.M. messages before they are sent.
    /// </summary>
    /// <seealso cref="IClientMsgFilter.ProcMsg"/>
    public interface IClientMsgFilter
    {
        /// <summary>
        /// Priority of this filter instance.
        /// </summary>
        /// <value>The priority.</value>
        Priority Priority { get; }

        /// <summary>
        /// Query whether this filter instance is interested in a given action and mode.
        /// </summary>
        /// <param name="action">Action this message client is about to send.</param>
        /// <param name="mode">Sending mode of this message.</param>
        /// <returns>true if this filter is interested in the given action and mode.</returns>
        bool IsInterested(MessageAction action, MsgMode mode);

        /// <summary>
        /// Preprocess message at the moment of a message sent.
        /// </summary>
        /// <param name="msg">the outgoing message. You can modify it if you wish.</param>
        /// <param name="ar">an async result instance so that you can use it to send-back response.</param>
        /// <returns>a <see cref="FollowUpAction"/> which indicates what rest action MCP Client should takes.</returns>
        FollowUpAction ProcMsg(Message msg, ISendMessageAsyncResult ar);
    }

    /// <summary>
    /// How MCPKernel reacts to ProcMsg. NextFilter asks the next filter; Send_NoNextFilter sends
    /// without asking more filters. NoSend_NoNextFilter returns without sending or completing;
    /// FakeSendSuccess completes with a null response and does not send.
    /// </summary>
    public enum FollowUpAction
    {
        NextFilter = 0,
        Send_NoNextFilter = 1,
        NoSend_NoNextFilter = 2,
        FakeSendSuccess = 3
    }

    /// <summary>
    /// Runs on the thread that completes the send, after the wait handle is set; for a real send
    /// this is a thread-pool thread.
    /// </summary>
    public delegate void SendMessageHandler(IAsyncResult ar);

    /// <summary>
    /// Both methods must set the wait handle, since EndSendMessage blocks on it with no timeout.
    /// </summary>
    public interface ISendMessageAsyncResult : IAsyncResult
    {
        /// <param name="response">the server response object</param>
        void OnSuccess(MCPResponse response);

        /// <param name="e">error message why you cannot success</param>
        void OnError(Exception e);
    }
}
