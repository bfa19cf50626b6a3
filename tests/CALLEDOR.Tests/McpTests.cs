using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AlmeZo.CALLEDOR.MCP;
using AlmeZo.CALLEDOR.Utilities.MCPUtility;
using CalledorServerStandIn;
using Xunit;

namespace CALLEDOR.Tests
{
    public class McpMessageTests
    {
        /// <summary>
        /// One element of every type plus a nested group, so one message checks every writer and
        /// reader.
        /// </summary>
        static Message Sample()
        {
            Message inner = new Message();
            inner.Add(9, 6);
            Message m = new Message();
            m.Add(1, "A");
            m.AddUtf8(2, "b");
            m.Add(3, (short)-2);
            m.Add(4, (ushort)3);
            m.Add(5, 4);
            m.Add(6, 5u);
            m.Add(7, new byte[] { 0xAB });
            m.Add(8, inner);
            return m;
        }

        /// <summary>
        /// Upper-case hex with no separators, the form the expected strings are written in.
        /// </summary>
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

        [Fact]
        public void EveryElementTypeRoundTripsInBothOrdersWithPinnedBytes()
        {
            // id, type, then: WString length (chars+1)*2, UTF-16 (big-endian in network order), 00 00;
            // String length utf8+1, bytes, 00; numerics a size field then the value; Byte length then bytes;
            // a group is id 100 ... id 101.
            Assert.Equal(
                "00000001" + "00000002" + "00000004" + "0041" + "0000" +
                "00000002" + "00000001" + "00000002" + "62" + "00" +
                "00000003" + "00000004" + "00000002" + "FFFE" +
                "00000004" + "00000005" + "00000002" + "0003" +
                "00000005" + "00000006" + "00000004" + "00000004" +
                "00000006" + "00000007" + "00000004" + "00000005" +
                "00000007" + "00000003" + "00000001" + "AB" +
                "00000008" + "00000064" + "00000009" + "00000006" + "00000004" + "00000006" + "00000008" + "00000065",
                Hex(Sample().ToNetworkStream()));
            // Host order is little-endian: id 1 is written as 01000000 and the character A as
            // 4100.
            Assert.StartsWith("01000000" + "02000000" + "04000000" + "4100" + "0000", Hex(Sample().ToHostStream()));

            foreach (bool network in new[] { true, false })
            {
                byte[] bytes = network ? Sample().ToNetworkStream() : Sample().ToHostStream();
                Message back = network ? Message.FromNetworkStream(bytes, 0, bytes.Length) : Message.FromHostStream(bytes, 0, bytes.Length);
                Assert.Equal("A", back.Elements.GetById(1).GetString());
                Assert.Equal("b", back.Elements.GetById(2).GetString());
                Assert.Equal(-2, back.Elements.GetById(3).GetInt16());
                Assert.Equal(3, back.Elements.GetById(4).GetUint16());
                Assert.Equal(4, back.Elements.GetById(5).GetInt32());
                Assert.Equal(5u, back.Elements.GetById(6).GetUint32());
                Assert.Equal("5", back.Elements.GetById(6).GetString()); // the lenient getters that 014 reads
                Assert.Equal(new byte[] { 0xAB }, back.Elements.GetById(7).GetBytes());
                Message group = back.Elements.GetById(8).GetGroup();
                Assert.Equal(6, group.Elements.GetById(9).GetInt32());
                // A nested group reports the outer message as its Root.
                Assert.Same(back, group.Root);
                // Writing the read message again gives the same bytes, so nothing is lost or
                // reordered.
                Assert.Equal(Hex(bytes), Hex(network ? back.ToNetworkStream() : back.ToHostStream()));
            }
        }

        [Fact]
        public void SixtyFourBitElementsFromTheServerAreRead()
        {
            // Id 1 has type 8 and id 2 has type 9; the 8-byte values follow the type with no size
            // field. High word 1 and low word 2 give 0x100000002, and 0x80 followed by seven zero
            // bytes is 2^63, which needs an unsigned read.
            byte[] bytes = { 0, 0, 0, 1, 0, 0, 0, 8, 0, 0, 0, 1, 0, 0, 0, 2,   0, 0, 0, 2, 0, 0, 0, 9, 0x80, 0, 0, 0, 0, 0, 0, 0 };
            Message m = Message.FromNetworkStream(bytes, 0, bytes.Length);
            Assert.Equal(0x100000002L, m.Elements.GetById(1).GetInt64());
            Assert.Equal(0x8000000000000000UL, m.Elements.GetById(2).GetUint64());
        }

        [Fact]
        public void RepeatedIdReadsFirstValueAndKeepsAll()
        {
            Message m = new Message();
            m.Add(5, "first");
            m.Add(5, "second");
            byte[] bytes = m.ToNetworkStream();
            Message back = Message.FromNetworkStream(bytes, 0, bytes.Length);
            // GetById returns the first element with that id, while Elements keeps both in order.
            Assert.Equal("first", back.Elements.GetById(5).GetString());
            Assert.Equal(2, back.Elements.Count);
            Assert.Equal("second", back.Elements[1].GetString());
            Assert.True(back.Elements.Contains(5));
            Assert.False(back.Elements.Contains(6));
            // Type 42 is none of the types written above, so reading it throws.
            Assert.Throws<IllFormatException>(() => Message.FromNetworkStream(new byte[] { 0, 0, 0, 1, 0, 0, 0, 42 }, 0, 8));
        }

        [Fact]
        public void MultiMessageReaderReadsFramedMessages()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            for (int i = 0; i < 3; i++)
            {
                Message m = new Message();
                m.Add(1, i);
                byte[] raw = m.ToNetworkStream();
                // Each frame is a four-byte big-endian length followed by that many message bytes.
                w.Write(IPAddress.HostToNetworkOrder(raw.Length));
                w.Write(raw);
            }
            stream.Position = 0;
            MultiMessageReader reader = new MultiMessageReader(new BinaryReader(stream));
            List<int> values = new List<int>();
            while (reader.MoveNext()) values.Add(reader.Current.Elements.GetById(1).GetInt32());
            Assert.Equal(new[] { 0, 1, 2 }, values);
        }

        [Fact]
        public void UnregisterCommandBytesAreTheRequestOfTheManagedLibrary()
        {
            string guid = "6A3F2C10-1B2D-4E5F-8A9B-0C1D2E3F4A5B";
            MemoryStream stream = new MemoryStream();
            // The expected request is an ASCII header line ending in CRLF, a big-endian length,
            // then the message that carries the product GUID.
            MCPUtilityHelper.GenUnRegisterCommand(guid, new BinaryWriter(stream));

            Message expected = new Message();
            expected.Add(MCPUtilityHelper.SLF_ProductGUID, guid);
            byte[] raw = expected.ToNetworkStream();
            MemoryStream want = new MemoryStream();
            BinaryWriter w = new BinaryWriter(want);
            w.Write(Encoding.ASCII.GetBytes("Action=5&SLF_ProductGUID=" + guid + "&MsgVer=3.5\r\n"));
            w.Write(IPAddress.HostToNetworkOrder(raw.Length));
            w.Write(raw);
            Assert.Equal(want.ToArray(), stream.ToArray());
        }
    }

    public class McpKernelTests : IDisposable
    {
        readonly int port;
        readonly CalledorServer server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own entity, server and
        /// port.
        /// </summary>
        readonly string entity = Guid.NewGuid().ToString().ToUpper();
        readonly MCPKernel kernel;

        public McpKernelTests()
        {
            port = Database.FreePort();
            server = new CalledorServer(port);
            kernel = new MCPKernel(entity, new CALLEDORConnectionInfo("127.0.0.1", port));
        }

        public void Dispose()
        {
            // The kernel is disposed before the server it talks to.
            kernel.Dispose();
            server.Dispose();
        }

        static Message Log(int value)
        {
            Message m = new Message();
            m.Add(1, value);
            return m;
        }

        /// <summary>
        /// A successful response's first message holds, as element 2, the number of logs the server
        /// received.
        /// </summary>
        static uint ReceiptCount(MCPResponse response)
        {
            Assert.Equal(0, response.ReturnCode);
            MultiMessageReader reader = new MultiMessageReader(response.ContentReader);
            Assert.True(reader.MoveNext());
            return reader.Current.Elements.GetById(2).GetUint32();
        }

        [Fact]
        public void SendsSynchronouslyAndAsynchronously()
        {
            using (MCPResponse response = kernel.SendMessage(MessageAction.SendLog, new List<Message> { Log(1), Log(2) }, 10))
                Assert.Equal(2u, ReceiptCount(response));

            ManualResetEvent called = new ManualResetEvent(false);
            // The callback can run after EndSendMessage returns, so it is awaited separately
            // below.
            IAsyncResult ar = kernel.BeginSendMessage(MessageAction.SendLog, Log(3), r => called.Set(), "state");
            using (MCPResponse response = kernel.EndSendMessage(ar))
                Assert.Equal(1u, ReceiptCount(response));
            Assert.True(called.WaitOne(5000));
            Assert.Equal("state", ar.AsyncState);
            Assert.Equal(3, server.Received.SelectMany(r => r.Value).Count());
            // The server keys each request by the action followed by the entity.
            Assert.StartsWith((int)MessageAction.SendLog + " " + entity, server.Received[0].Key);
        }

        [Fact]
        public void SendWithNoServerListeningFailsWithTheSendError()
        {
            using (MCPKernel nowhere = new MCPKernel(entity, new CALLEDORConnectionInfo("127.0.0.1", Database.FreePort())))
            {
                MCPException e = Assert.Throws<MCPException>(() => nowhere.SendMessage(MessageAction.SendLog, Log(1), 10));
                // A refused connection reaches the caller as an MCPException that wraps the
                // WebException.
                Assert.IsType<WebException>(e.InnerException);
            }
        }

        class Filter : IClientMsgFilter
        {
            public FollowUpAction Result;
            public int Seen;
            public Priority Priority { get; set; }
            public bool IsInterested(MessageAction action, MsgMode mode) { return action == MessageAction.SendLog; }
            public FollowUpAction ProcMsg(Message msg, ISendMessageAsyncResult ar) { Seen++; return Result; }
        }

        [Fact]
        public void ClientFiltersKeepBackPassOnOrSend()
        {
            Filter high = new Filter { Priority = Priority.High, Result = FollowUpAction.NoSend_NoNextFilter };
            Filter low = new Filter { Priority = Priority.Low, Result = FollowUpAction.Send_NoNextFilter };
            // Low is registered first, yet the asserts show high being asked first, so the order
            // comes from Priority.
            kernel.RegisterClientMsgFilter(low);
            kernel.RegisterClientMsgFilter(high);

            // NoSend_NoNextFilter holds the message back: it is never completed and the lower
            // filter is never asked.
            Assert.False(kernel.BeginSendMessage(MessageAction.SendLog, Log(1)).IsCompleted);
            Assert.Equal(1, high.Seen);
            Assert.Equal(0, low.Seen);

            high.Result = FollowUpAction.FakeSendSuccess;
            // FakeSendSuccess completes with no response, and nothing reaches the server.
            Assert.Null(kernel.EndSendMessage(kernel.BeginSendMessage(MessageAction.SendLog, Log(2))));
            Assert.Empty(server.Received);

            // NextFilter passes the message to the lower filter, whose Send_NoNextFilter sends it.
            high.Result = FollowUpAction.NextFilter;
            using (MCPResponse response = kernel.EndSendMessage(kernel.BeginSendMessage(MessageAction.SendLog, Log(3))))
                Assert.Equal(1u, ReceiptCount(response));
            Assert.Equal(1, low.Seen);
            // Only the third message reached the server; the one held back at the start never did.
            Assert.Single(server.Received);
        }

        [Fact]
        public void CommandPollingDispatchesToTheRegisteredHandler()
        {
            server.QueueCommand(entity, 77);
            // A command for another entity is queued as well; the handler is expected to get only
            // this entity's command.
            server.QueueCommand(Guid.NewGuid().ToString(), 77);
            ManualResetEvent got = new ManualResetEvent(false);
            IReadableMessage received = null;
            kernel.RegisterServerMsgHandler(77, m => { received = m; got.Set(); });
            kernel.StartQueryCommand(5000); // the first poll goes out at once
            Assert.True(got.WaitOne(10000));
            Assert.Equal(entity, received.Elements[0].GetString());
            Assert.Contains(server.Received, r => r.Key.StartsWith((int)MessageAction.QueryCommand + " "));
        }

        [Fact]
        public void SimpleLogQueueFlushesToAMessageSink()
        {
            // With a limit of 2, the flush condition is met only once the second log is added.
            SimpleLogQueue queue = new SimpleLogQueue(2);
            queue.Add(Log(1), null);
            Assert.False(queue.ReachFlushCondition());
            queue.Add(Log(2), null);
            Assert.True(queue.ReachFlushCondition());
            MessageSink sink = MessageSink.Create(entity, MessageAction.SendLog);
            queue.Flush(sink);
            Assert.Equal(0, queue.Count);
            sink.SendToDestination(new CALLEDORConnectionInfo("127.0.0.1", port));
            Assert.Equal(2u, ReceiptCount(sink.Response));
            sink.Response.Dispose();
            // The flush sends both logs in one request and in the order they were added.
            Assert.Equal(new[] { 1, 2 }, server.Received.Single().Value.Select(m => m.Elements.GetById(1).GetInt32()));
        }
    }
}
