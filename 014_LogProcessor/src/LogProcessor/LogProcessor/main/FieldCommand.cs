/*
 * Builds commands from XML field mappings, and each command fills one DataRow column when executed
 * against an MCP message. GetFieldCommand walks the matched nodes, parses each dataType
 * case-insensitively into a category and looks only at the first child element. A child whose name
 * ends in valueSLFID becomes a typed command built through the static category-to-constructor map.
 * A child whose name ends in staticValue becomes a constant command. A typed command looks up its
 * SLFID in msg.Root.Elements when its path is "/" and in msg.Elements otherwise, converts the
 * element and stores it under the field name.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Data;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor
{
	public class FieldCommandFactory
	{
		/// <summary>
		/// The five categories here (String, Int16, Int32, UInt16, UInt32) are the only ones the
		/// four-argument GetFieldCommand accepts; any other parsed category is rejected there with
		/// an ArgumentException.
		/// </summary>
		static FieldCommandMap m_fieldCollection = new FieldCommandMap(new FieldPair[]{
						new FieldPair (FieldCommandCategory.String, new CreateFieldCommand (createStringCommand)),
						new FieldPair (FieldCommandCategory.Int16, new CreateFieldCommand (createInt16Command)),
						new FieldPair (FieldCommandCategory.Int32, new CreateFieldCommand (createInt32Command)),
						new FieldPair (FieldCommandCategory.UInt16, new CreateFieldCommand (createUInt16Command)),
						new FieldPair (FieldCommandCategory.UInt32, new CreateFieldCommand (createUInt32Command)),
						});
		/// <summary>
		/// collect field command base on LogFieldMap
		/// </summary>
		public static FieldCommands GetFieldCommand (XPathNodeIterator xpni)
		{
			if (xpni == null) {
				throw new ArgumentNullException ();
			}
			FieldCommands commandColl = new FieldCommands ();
			while (xpni.MoveNext()) {
				XPathNavigator xpn = xpni.Current;
				string fieldName = xpn.GetAttribute ("name", "");
				string dataType = xpn.GetAttribute ("dataType", "");
				// A missing dataType attribute gives "", and Enum.Parse throws on that and on any
				// unknown name, so one bad node aborts the whole collection; matching ignores
				// case, so "int32" parses to Int32.
				FieldCommandCategory category = (FieldCommandCategory) Enum.Parse (typeof(FieldCommandCategory), dataType, true);
				XPathNodeIterator childIterator = xpn.SelectChildren (XPathNodeType.Element);
				// Only the first element child counts; a node with no element child, or whose
				// first child matches neither suffix, silently adds no command.
				if (childIterator.MoveNext ()) {
					XPathNavigator child = childIterator.Current;
					// The staticValue test further down uses the default EndsWith, which is
					// case-sensitive, unlike this comparison.
					if (child.LocalName.EndsWith ("valueSLFID", StringComparison.OrdinalIgnoreCase)) { // valueSLFID, or, oldValueSLFID
						// Non-numeric SLFID text throws FormatException here, during loading
						// rather than during row processing.
						int slfId = int.Parse (child.Value);
                        // GetAttribute returns "" when path is absent, and "" passes the path
                        // check in the typed overload.
                        string path = child.GetAttribute("path", "");
                        commandColl.Add(GetFieldCommand(category, slfId, fieldName, path));
					} else if (child.LocalName.EndsWith ("staticValue")) {
						// The value stays as raw text; conversion to the category's type happens
						// on every Execute, so bad text such as "abc" for Int32 fails only when a
						// row is filled.
						commandColl.Add (new StaticValueFieldCommand (category, fieldName, child.Value));
					}
				}
			}
			return commandColl;
		}

		public static IFieldCommander GetFieldCommand (FieldCommandCategory category, int slfid, string name, string path)
		{
			// A zero SLFID is rejected with the same ArgumentNullException as a null name.
			if (slfid == 0 || name == null) {
				throw new ArgumentNullException ();
			}
			// Only "" and "/" pass: "" later selects msg.Elements and "/" selects
			// msg.Root.Elements, while any other value such as "/a" is rejected here.
			if (!path.Equals ("") && !path.Equals("/")) {
				throw new ArgumentOutOfRangeException ("only root[/] is supported");
			}
			CreateFieldCommand createMethod = null;
			if (!m_fieldCollection.TryGetValue (category, out createMethod)) {
				throw new ArgumentException ("Invalid Field command category", "category");
			}
			// The delegate is one of the five private creators below, so the runtime type matches
			// the category.
			return createMethod.Invoke (slfid, name, path);
		}

		private static IFieldCommander createStringCommand (int slfid, string name, string path)
		{
			return new StringFieldCommand (slfid, name, path);
		}
		private static IFieldCommander createInt16Command (int slfid, string name, string path)
		{
			return new Int16FieldCommand (slfid, name, path);
		}
		private static IFieldCommander createInt32Command (int slfid, string name, string path)
		{
			return new Int32FieldCommand (slfid, name, path);
		}
		private static IFieldCommander createUInt16Command (int slfid, string name, string path)
		{
			return new UInt16FieldCommand (slfid, name, path);
		}
		private static IFieldCommander createUInt32Command (int slfid, string name, string path)
		{
			return new UInt32FieldCommand (slfid, name, path);
		}

	}
    public class FieldCommands : List<IFieldCommander>
    {
        public FieldCommands()
        {
        }
    }

    class FieldPair : Pair<FieldCommandCategory, CreateFieldCommand>
    {
        public FieldPair (FieldCommandCategory f, CreateFieldCommand c) : base (f, c)
		{
		}
    }
    class FieldCommandMap : Dictionary<FieldCommandCategory, CreateFieldCommand>
    {
        /// <summary>
        /// Add throws on a repeated category, and this constructor runs inside
        /// FieldCommandFactory's static initializer, so a duplicate pair would make every use of
        /// the factory fail with a type-initialization error.
        /// </summary>
        public FieldCommandMap (FieldPair[] fieldarray)
		{
			foreach (FieldPair p in fieldarray) {
				this.Add (p.First, p.Second);
			}
        }
    }

    public abstract class FieldCommand : IFieldCommander
    {
        public abstract void Execute (Message mcpMessage, DataRow dataRow);

        private int m_SLFID;
        private string m_name;
        private string m_path;
        /// <summary>
        /// Chosen once in the constructor from the path, so per-row lookups pay no path check.
        /// </summary>
        private GetElement m_getElement;

        public int SLFID
        {
            get
            {
                return m_SLFID;
            }
        }
        public string Name
        {
            get
            {
                return m_name;
            }
        }
        public string Path
		{
			get
			{
				return m_path;
			}
        }

        public MsgElement GetMsgElement(Message msg, DataRow row)
        {
            return m_getElement(msg, row);
        }
         
        public FieldCommand (int slfid, string name, string path)
        {
            m_SLFID = slfid;
            m_name = name;
            m_path = path;
			if (path.Equals ("/")) {
                m_getElement = new GetElement (getElementByPath);
			} else {
                m_getElement = new GetElement (getElement);
			}
        }

        protected MsgElement getElementByPath(Message msg, DataRow row)
        {
            MessageElementCollection msgCollection = msg.Root.Elements;
            return getElementInCollection(msgCollection, row);
        }

        protected MsgElement getElement(Message msg, DataRow row)
        {
            MessageElementCollection msgCollection = msg.Elements;
            return getElementInCollection(msgCollection, row);
        }

        private MsgElement getElementInCollection(MessageElementCollection msgCollection, DataRow row)
        {
            MsgElement msgElement = null;
            // Three outcomes: the element is present and returned; it is absent and the column
            // allows DBNull, so null is returned and the caller leaves the column untouched; or it
            // is absent from a non-nullable column, which throws ArgumentException.
            if (msgCollection.Contains(m_SLFID))
            {
                msgElement = msgCollection.GetById(m_SLFID);
            }
            else if (!row.Table.Columns[m_name].AllowDBNull)
            {
                string errMsg = string.Format("MCP Message does not contains element with ID=[{0}]", m_SLFID);
                throw new ArgumentException(errMsg);
            }
            return msgElement;
        }
    }

	class StringFieldCommand : FieldCommand
	{
        public StringFieldCommand (int slfid, string name, string path) : base (slfid, name, path)
		{
		}
		
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Declared outside the try so the error text can report whatever value was read before
            // a failure.
            string strValue = String.Empty;
            MsgElement msgElement = null;
            try
            {
                msgElement = GetMsgElement(mcpMessage, dataRow);
                if (null != msgElement)
                {
                    strValue = msgElement.GetString();
                    // An empty string is not written, so the column keeps its previous or default
                    // value.
                    if (strValue.Length > 0)
                    {
						// MaxLength is -1 for an unlimited column, so the positive check skips
						// truncation there; with MaxLength 10 a 15-character value is cut to its
						// first 10 characters.
						if (dataRow.Table.Columns [Name].MaxLength > 0 && strValue.Length > dataRow.Table.Columns [Name].MaxLength) {
							strValue = strValue.Remove (dataRow.Table.Columns [Name].MaxLength);
                        }
                        dataRow[Name] = strValue;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including the missing-element ArgumentException from the lookup,
                // is rewrapped with the SLFID and value; the original exception survives only as
                // text, not as an inner exception.
                string errMsg = string.Format("Invalid string message at ID=[{0}]"
                    + " Value=[{1}] Type=[String] Exception=[{2}]",
                    SLFID, strValue, e);
                throw new ArgumentException(errMsg);
            }
        }
    }

    class Int16FieldCommand : FieldCommand
    {
        public Int16FieldCommand (int slfid, string name, string path) : base (slfid, name, path)
		{
		}
		
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Unlike the string command, failures from the lookup or from GetInt16 propagate
            // unwrapped; the other numeric commands below behave the same way.
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);
            if (null != msgElement)
            {
                short value = msgElement.GetInt16();
                dataRow[Name] = value;
            }
        }
    }

    class Int32FieldCommand : FieldCommand
    {
        public Int32FieldCommand(int slfid, string name, string path): base (slfid, name, path)
		{
		}
		
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);
            if (null != msgElement)
            {
                int value = msgElement.GetInt32();
                dataRow[Name] = value;
            }
        }
    }

    class UInt16FieldCommand : FieldCommand
    {
        public UInt16FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }

        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);
            if (null != msgElement)
            {
                ushort value = msgElement.GetUint16();
                dataRow[Name] = value;
            }
        }
    }

    class UInt32FieldCommand : FieldCommand
    {
        public UInt32FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }

        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);
            if (null != msgElement)
            {
                uint value = msgElement.GetUint32();
                dataRow[Name] = value;
            }
        }
    }

	/// <summary>
	/// The message is ignored; the same configured text is converted and written to the named
	/// column on every row.
	/// </summary>
	class StaticValueFieldCommand : IFieldCommander
	{
		private readonly FieldCommandCategory m_dataType;
		private readonly string m_valueText;
		private readonly string m_fieldName;
		public StaticValueFieldCommand (FieldCommandCategory dataType, string name, string valueText)
		{
			m_dataType = dataType;
			m_valueText = valueText;
			m_fieldName = name;
		}

		public void Execute(Message mcpMessage, DataRow dataRow)
		{
			switch (m_dataType) {
			case FieldCommandCategory.Int16:
				// Convert throws FormatException on non-numeric text and OverflowException when
				// out of range, e.g. "70000" for Int16.
				dataRow [m_fieldName] = Convert.ToInt16 (m_valueText);
				break;
			case FieldCommandCategory.Int32:
				dataRow [m_fieldName] = Convert.ToInt32 (m_valueText);
				break;
			case FieldCommandCategory.UInt16:
				dataRow [m_fieldName] = Convert.ToUInt16 (m_valueText);
				break;
			case FieldCommandCategory.UInt32:
				dataRow [m_fieldName] = Convert.ToUInt32 (m_valueText);
				break;
			case FieldCommandCategory.String:
				dataRow [m_fieldName] = m_valueText;
				break;
			default:
				// A category without a case here fails only when Execute runs, not when the
				// command is built.
				throw new NotSupportedException ("Unknow data type: " + m_dataType);
			}
		}
	}
}
