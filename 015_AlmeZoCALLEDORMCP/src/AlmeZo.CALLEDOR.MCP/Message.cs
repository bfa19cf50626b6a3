using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// This is a implementation of <see cref="IReadableMessage"/>
    /// </summary>
    public class Message : IReadableMessage
    {
        #region Public methods

        /// <summary>
        /// Root message builder constructor.
        /// </summary>
        public Message()
        {
            // A message created directly is its own root. A message added as a group takes its
            // root from the message it is added to.
            m_root = this;
        }

        /// <summary>
        /// Keeps two views in step. m_Elems holds insertion order for serialization and indexing;
        /// m_dicElems holds id lookup.
        /// </summary>
        private void Add(MsgElement element)
        {
            // Every element goes into the ordered list, even when its id repeats. Serialization
            // therefore writes each one once, in the order added.
            m_Elems.Add(element);

            // A repeated id is folded into one MultiMsgElement in the dictionary. Example: adding
            // ids 5, 7, 5 gives three list entries and two dictionary entries, with id 5 mapped to
            // a MultiMsgElement holding two elements.
            if (m_dicElems.ContainsKey(element.ID))
            {
                MsgElement existElement = m_dicElems[element.ID];

                if (existElement is MultiMsgElement)
                {
                    (existElement as MultiMsgElement).Add(element);
                }
                else
                {
                    // The MultiMsgElement is stored only in the dictionary, never in m_Elems, so
                    // its members are not written twice.
                    m_dicElems[element.ID] = new MultiMsgElement(m_dicElems[element.ID], element);
                }
            }
            else
            {
                m_dicElems.Add(element.ID, element);
            }
        }

        /// <summary>
        /// Adds UTF-16 string element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void Add(int id, string data)
        {
            Add(new WStringElement(id, data));
        }

        /// <summary>
        /// Adds UTF-8 string element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void AddUtf8(int id, string data)
        {
            Add(new AStringElement(id, data));
        }

        /// <summary>
        /// Adds Int16 element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void Add(int id, short data)
        {
            Add(new Int16Element(id, data));
        }

        /// <summary>
        /// Adds UInt16 element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void Add(int id, ushort data)
        {
            Add(new UInt16Element(id, data));
        }

        /// <summary>
        /// Adds Int32 element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void Add(int id, int data)
        {
            Add(new Int32Element(id, data));
        }

        /// <summary>
        /// Adds UInt32 element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void Add(int id, uint data)
        {
            Add(new UInt32Element(id, data));
        }

        /// <summary>
        /// Adds a binary data element into this message.
        /// </summary>
        /// <param name="id">ID of the element</param>
        /// <param name="data">the element value.</param>
        public void Add(int id, byte[] data)
        {
            Add(new BinaryElement(id, data));
        }
        
        /// <summary>
        /// Adds a message as a group element into this message.
        /// </summary>
        /// <param name="id">ID of the element. This ID is used to identify the start and end of this group.</param>
        /// <param name="msg">the element value.</param>
        public void Add(int id, Message msg)
        {
            // Points the child at this message's root, so every nesting level refers to the
            // outermost message. The child instance itself is stored, so later changes to it
            // appear in this message.
            msg.m_root = m_root;    // assign parent message

            Add(new GroupElement(id, msg));
        }

        #region IMessage Members

        /// <summary>
        /// Generates the binary data which represents this message and can be used directly on the host (first read the high byte of Int32 content).
        /// </summary>
        /// <returns>the binary representation of this host message.</returns>
        /// <seealso cref="ToNetworkStream"/>
        /// <seealso cref="FromHostStream"/>
        public byte[] ToHostStream()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // The output is the elements back to back, with no overall length prefix or
                    // terminator.
                    Write_HostOrder(writer);
                    // Flush before ToArray, so bytes still buffered in the writer are included.
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Generate the binary data which represents this message and can be used on the network (first read the low byte of Int32 content).
        /// </summary>
        /// <returns>the binary representation of this network message.</returns>
        /// <seealso cref="ToHostStream"/>
        /// <seealso cref="FromNetworkStream"/>
        public byte[] ToNetworkStream()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Same layout as the host stream, but every integer header and numeric value
                    // is big-endian.
                    Write_NetworkOrder(writer);
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }

        #endregion IMessage Members

        /// <summary>
        /// Writes all elements of this message in host byte order.
        /// </summary>
        /// <param name="writer">the target writer</param>
        public void Write_HostOrder(BinaryWriter writer)
        {
            foreach (MsgElement me in m_Elems)
            {
                me.Write_HostOrder(writer);
            }
        }
        /// <summary>
        /// Writes all elements of this message in network byte order.
        /// </summary>
        /// <param name="writer">the target writer</param>
        public void Write_NetworkOrder(BinaryWriter writer)
        {
            foreach (MsgElement me in m_Elems)
            {
                me.Write_NetworkOrder(writer);
            }
        }
        /// <summary>
        /// Load a message data from a host-ordered byte array.
        /// </summary>
        /// <param name="buffer">the byte array which contains the <see cref="ToHostStream"/> content</param>
        /// <param name="fromPos">the starting position of the content which you wish to parse.</param>
        /// <param name="count">the amount of content you wish to parse.</param>
        /// <returns>a message instance, if successful</returns>
        /// <exception cref="IllFormatException">The buffer (from fromPos, to fromPos+count) does not contain a well-formed message.</exception>
        public static Message FromHostStream(byte[] buffer, int fromPos, int count)
        {
            // The MemoryStream covers only buffer[fromPos, fromPos+count) and its Position starts
            // at 0. Comparing Position with count therefore measures progress within that slice.
            BinaryReader reader = new BinaryReader(new MemoryStream(buffer, fromPos, count));
            Message rootMsg = new Message();

            // Parsing starts in RootContext. A GroupEnd at top level is rejected, and running out
            // of input at top level is a normal finish.
            ParseHostOrderBuffer(count, reader, rootMsg, new RootContext());

            return rootMsg;
        }

        /// <summary>
        /// Load a message data from a network-ordered byte array.
        /// </summary>
        /// <param name="buffer">the byte array which contains the <see cref="ToNetworkStream"/> content</param>
        /// <param name="fromPos">the starting position of the content which you wish to parse.</param>
        /// <param name="count">the amount of content you wish to parse.</param>
        /// <returns>a message instance, if successful</returns>
        /// <exception cref="IllFormatException">The buffer (from fromPos, to fromPos+count) does not contain a well-formed message.</exception>
        public static Message FromNetworkStream(byte[] buffer, int fromPos, int count)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(buffer, fromPos, count));
            Message rootMsg = new Message();

            ParseNetworkOrderBuffer(count, reader, rootMsg, new RootContext());

            return rootMsg;
        }

        /// <summary>
        /// Iterative rather than recursive. On each GroupStart it pushes the enclosing message and
        /// context onto a stack, so deep nesting does not grow the call stack.
        /// </summary>
        private static void ParseHostOrderBuffer(int count, BinaryReader reader, Message msg, ParsingContext parseHandler)
        {
            Stack<KeyValuePair<Message, ParsingContext>> enclosing = new Stack<KeyValuePair<Message, ParsingContext>>();

            // Each pass reads an 8-byte header (id, type) and then the type-specific body. A
            // trailing fragment shorter than the header makes ReadInt32 throw
            // EndOfStreamException.
            while (reader.BaseStream.Position < count)
            {
                int id = reader.ReadInt32();
                int type = reader.ReadInt32();

                switch (type)
                {
                    case (int)DataType.WString:
                        msg.Add(WStringElement.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Int16:
                        msg.Add(Int16Element.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Uint16:
                        msg.Add(UInt16Element.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Int32:
                        msg.Add(Int32Element.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Uint32:
                        msg.Add(UInt32Element.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Byte:
                        msg.Add(BinaryElement.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Int64:
                        msg.Add(Int64Element.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Uint64:
                        msg.Add(UInt64Element.FromHostOrderBuffer(id, reader));
                        break;
                    case (int)DataType.String:
                        msg.Add(AStringElement.FromHostOrderBuffer(id, reader));
                        break;
                    // A group start has no body. The elements that follow belong to the new
                    // message until the matching GroupEnd, and only then is it attached to its
                    // parent.
                    case (int)DataType.GroupStart:
                        Message grp = new Message();
                        // The nested message shares the root of the message it will be added to.
                        grp.m_root = msg.m_root;    // assign parent-message for the nested message
                        enclosing.Push(new KeyValuePair<Message, ParsingContext>(msg, parseHandler));
                        msg = grp;
                        parseHandler = new GroupContext(id);
                        break;
                    case (int)DataType.GroupEnd:
                        // The active context decides. RootContext rejects every end tag;
                        // GroupContext accepts only its own id.
                        if (!parseHandler.IsValidGroupEndTag(id, msg))
                        {
                            throw new IllFormatException(string.Format("Unexpected Group closing tag, id={0}", id));
                        }

                        if (enclosing.Count == 0)
                        {
                            return;
                        }

                        KeyValuePair<Message, ParsingContext> parent = enclosing.Pop();
                        // The closing id equals the opening id because of the check above. Add
                        // also sets the group's root and files it under that id.
                        parent.Key.Add(id, msg);
                        msg = parent.Key;
                        parseHandler = parent.Value;
                        break;
                    default:
                        throw new IllFormatException(string.Format("Unknown data type: {0}", type));
                }
            }

            // Input is exhausted. This is fine at top level, but an IllFormatException when a
            // group is still open.
            parseHandler.OnEndOfStream();
        }

        /// <summary>
        /// Mirrors ParseHostOrderBuffer, except each Int32 header is converted from big-endian
        /// first. Keep both switches in step when adding a data type.
        /// </summary>
        private static void ParseNetworkOrderBuffer(int count, BinaryReader reader, Message msg, ParsingContext parseHandler)
        {
            Stack<KeyValuePair<Message, ParsingContext>> enclosing = new Stack<KeyValuePair<Message, ParsingContext>>();

            while (reader.BaseStream.Position < count)
            {
                // Both header fields are big-endian on the wire.
                int id = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                int type = IPAddress.NetworkToHostOrder(reader.ReadInt32());

                switch (type)
                {
                    case (int)DataType.WString:
                        msg.Add(WStringElement.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Int16:
                        msg.Add(Int16Element.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Uint16:
                        msg.Add(UInt16Element.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Int32:
                        msg.Add(Int32Element.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Uint32:
                        msg.Add(UInt32Element.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Byte:
                        msg.Add(BinaryElement.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Int64:
                        msg.Add(Int64Element.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.Uint64:
                        msg.Add(UInt64Element.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.String:
                        msg.Add(AStringElement.FromNetworkOrderBuffer(id, reader));
                        break;
                    case (int)DataType.GroupStart:
                        Message grp = new Message();
                        // The nested message shares the root of the message it will be added to.
                        grp.m_root = msg.m_root;
                        enclosing.Push(new KeyValuePair<Message, ParsingContext>(msg, parseHandler));
                        msg = grp;
                        parseHandler = new GroupContext(id);
                        break;
                    case (int)DataType.GroupEnd:
                        if (!parseHandler.IsValidGroupEndTag(id, msg))
                        {
                            throw new IllFormatException(string.Format("Unexpected Group closing tag, id={0}", id));
                        }

                        if (enclosing.Count == 0)
                        {
                            return;
                        }

                        KeyValuePair<Message, ParsingContext> parent = enclosing.Pop();
                        parent.Key.Add(id, msg);
                        msg = parent.Key;
                        parseHandler = parent.Value;
                        break;
                    default:
                        throw new IllFormatException(string.Format("Unknown data type: {0}", type));
                }
            }

            parseHandler.OnEndOfStream();
        }
        #endregion Public methods

        #region Public properties

        /// <summary>
        /// Get the collection which contains all elements of this message
        /// </summary>
        public MessageElementCollection Elements
        {
            get
            {
                // Returns a new view over the live list and dictionary, not a snapshot. Elements
                // added later are visible through it.
                return new MessageElementCollection(m_Elems, m_dicElems);
            }
        }

        #endregion Public properties

        #region Private fields

        /// <summary>
        /// The outermost message of the nesting chain; a top-level message holds itself.
        /// </summary>
        Message m_root;
        List<MsgElement> m_Elems = new List<MsgElement>();
        /// <summary>
        /// Maps an id to its single element, or to a MultiMsgElement when the id occurs more than
        /// once.
        /// </summary>
        Dictionary<int, MsgElement> m_dicElems = new Dictionary<int, MsgElement>();
        #endregion Private fields

        /// <summary>
        /// object.Equals implementation
        /// </summary>
        public override bool Equals(object obj)
        {
            // Any IReadableMessage can be equal to this one, whatever its concrete type, if its
            // elements match.
            IReadableMessage that = obj as IReadableMessage;
            if(that == null)
            {
                return false;
            }

            // The comparison is order-sensitive; the same elements in a different order are not
            // equal.
            return this.Elements.Equals(that.Elements);
        }
        /// <summary>
        /// A message implicitly contain a root message which stands for the message itself.
        /// For root message the property always returns itself.
        /// </summary>
        public Message Root
        {
            get { return m_root; }
        }
    }
}
