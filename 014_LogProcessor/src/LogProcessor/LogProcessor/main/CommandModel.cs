/*
 * Builds, from the XML nodes of the log metadata, the steps the log processor runs for each queued
 * message. Batch steps share a BatchCommandArgs state. AddField stores values that later
 * BulkInsert steps copy into a new DataRow of the destination table, and ForEach reruns its child
 * steps with the message narrowed to each matching group. For one-by-one logs, ActionFactory turns
 * CallStoredProcedure and Join nodes into actions whose parameters come from message elements,
 * special values or variables in the state. Step order in the XML matters, because AddField
 * affects only the rows made after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.XPath;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>One step of a log's &lt;Dequeue&gt; in LogMeta.5.5.xml, run for each message of the log.</summary>
    public interface ICommand
    {
        /// <summary>
        /// Sibling steps receive args with the same State object, so whatever one step writes there
        /// is seen by the steps after it.
        /// </summary>
        void Execute(ICommandArgs args);
    }

    /// <summary>What a step runs on: the MCP message (or, in a ForEach, one of its groups), the queue message and the path's state.</summary>
    public interface ICommandArgs
    {
        object State { get; }
        Message MCPMessage { get; }
        System.Messaging.Message MQMessage { get; }
    }

    public interface IFieldCommander
    {
        void Execute(Message mcpMessage, DataRow dataRow);
    }

    public delegate MsgElement GetElement(Message msg, DataRow row);
    public delegate IFieldCommander CreateFieldCommand(int slfid, string name, string path);
    public delegate void OnCommandCreatedHandler(ICommand cmd);

    public enum FieldCommandCategory { String, Int16, Int32, UInt16, UInt32 }
    public enum ByteOrder { HostOrder, NetworkOrder }
    public enum LogType { BatchLog, NonBatchLog }

    /// <summary>The tables that a batch's rows are collected in, one per destination table, with its columns.</summary>
    public interface IDataTableFactory
    {
        DataTable GetDataTable(string destination);
    }

    public interface ILogMetaHelper
    {
        List<LogSignature> FindAllNonBatchLogs();
        List<LogSignature> FindAllBatchLogs();
        ByteOrder GetLogByteOrder(LogSignature signature);
        void ReadLogMeta(LogSignature logSignature, object state);
        event OnCommandCreatedHandler OnCommandCreatedHandler;
    }

    class CommandArgs : ICommandArgs
    {
        public CommandArgs(object state, Message mcpMessage, System.Messaging.Message mqMessage)
        {
            State = state;
            MCPMessage = mcpMessage;
            MQMessage = mqMessage;
        }

        public object State { get; private set; }
        public Message MCPMessage { get; private set; }
        public System.Messaging.Message MQMessage { get; private set; }
    }

    /// <summary>The state of a batch log's steps for one message: the fields that AddField gave its rows.</summary>
    public class BatchCommandArgs
    {
        /// <summary>
        /// Keyed by column name, so a second AddField with the same name overwrites the earlier
        /// value instead of adding a duplicate.
        /// </summary>
        readonly Dictionary<string, object> m_fields = new Dictionary<string, object>();

        public Dictionary<string, object> AddedFields { get { return m_fields; } }
    }

    /// <summary>
    /// &lt;AddField name="column"&gt;&lt;specialValue&gt;$...&lt;/specialValue&gt;&lt;/AddField&gt;: the value (SpecialValueProvider)
    /// goes into that column of every row that the message's BulkInsert steps make after it.
    /// </summary>
    public static class AddFieldFactory
    {
        public static ICommand GetSpecialValue(XPathNavigator xpn)
        {
            XPathNavigator value = xpn.SelectSingleNode(LogMeta.Command_SpecialValue);
            // An AddField without a specialValue is rejected while the metadata is read, not when
            // messages arrive.
            if (value == null)
                throw new NotSupportedException("AddField without a specialValue: " + xpn.OuterXml);
            // GetAttribute returns the empty string for a missing name attribute, so the command
            // is still built, with an empty column name.
            return new AddFieldCommand(xpn.GetAttribute(LogMeta.Command_Field_Name, ""), value.Value);
        }

        class AddFieldCommand : ICommand
        {
            readonly string m_name, m_specialValue;

            public AddFieldCommand(string name, string specialValue)
            {
                m_name = name;
                m_specialValue = specialValue;
            }

            /// <summary>
            /// The value is computed at execution time from the current args and stored in the
            /// shared state for the BulkInsert steps that follow.
            /// </summary>
            public void Execute(ICommandArgs args)
            {
                ((BatchCommandArgs)args.State).AddedFields[m_name] = SpecialValueProvider.GetValue(m_specialValue, args);
            }
        }
    }

    /// <summary>
    /// &lt;BulkInsert destination="table"&gt;&lt;Field name dataType&gt;...&lt;/Field&gt;...&lt;/BulkInsert&gt;: one row of the
    /// destination's batch table per message (or group, in a ForEach), its fields from the message and AddField.
    /// The batch's tables are written with SqlBulkCopy (BatchInsertDispatcher).
    /// </summary>
    public static class BulkInsertFactory
    {
        public static ICommand GetBulkInsert(XPathNavigator xpn, IDataTableFactory tableFactory)
        {
            // The field commands are built once from the Field child nodes and reused for every
            // message.
            return new BulkInsertCommand(xpn.GetAttribute(LogMeta.Command_BulkInsert_Destination, ""),
                FieldCommandFactory.GetFieldCommand(xpn.Select(LogMeta.Command_Field)), tableFactory);
        }

        class BulkInsertCommand : ICommand
        {
            readonly string m_destination;
            readonly FieldCommands m_fields;
            readonly IDataTableFactory m_tables;

            public BulkInsertCommand(string destination, FieldCommands fields, IDataTableFactory tables)
            {
                m_destination = destination;
                m_fields = fields;
                m_tables = tables;
            }

            public void Execute(ICommandArgs args)
            {
                // The factory is asked on every execution, so rows from all messages go into
                // whatever table it returns for this destination.
                DataTable table = m_tables.GetDataTable(m_destination);
                DataRow row = table.NewRow();
                // Added values without a matching column are skipped without error, so one
                // AddField can serve BulkInserts into tables with different columns. The field
                // commands run afterwards, so a field command that writes the same column wins.
                foreach (KeyValuePair<string, object> field in ((BatchCommandArgs)args.State).AddedFields)
                    if (table.Columns.Contains(field.Key)) row[field.Key] = field.Value;
                foreach (IFieldCommander field in m_fields)
                    field.Execute(args.MCPMessage, row);
                // The row joins the table only after every field is set; if a field command
                // throws, the row is never added.
                table.Rows.Add(row);
            }
        }
    }

    /// <summary>
    /// &lt;ForEach path="group SLF id" required="true|false"&gt;steps&lt;/ForEach&gt;: the steps run once for each group of
    /// that id in the message; a required group that the message lacks is an error.
    /// </summary>
    public static class ForEachFactory
    {
        public static ICommand GetForEachCommand(XPathNavigator xpn, IDataTableFactory tableFactory)
        {
            List<ICommand> steps = new List<ICommand>();
            // Every element child, in document order, is built into a step by CommanderFactory
            // with the same table factory.
            XPathNodeIterator children = xpn.SelectChildren(XPathNodeType.Element);
            while (children.MoveNext())
                steps.Add(CommanderFactory.CreateCommand(children.Current, tableFactory));
            // The path attribute must parse as an integer group id, or int.Parse throws
            // FormatException while the metadata is read. The group is required only when the
            // required attribute equals LogMeta.NonCommand_True exactly, and optional otherwise,
            // including when the attribute is missing.
            return new ForEachCommand(int.Parse(xpn.GetAttribute(LogMeta.Command_ForEach_Path, "")),
                xpn.GetAttribute(LogMeta.Command_ForEach_Required, "") == LogMeta.NonCommand_True, steps);
        }

        class ForEachCommand : ICommand
        {
            readonly int m_groupId;
            readonly bool m_required;
            readonly List<ICommand> m_steps;

            public ForEachCommand(int groupId, bool required, List<ICommand> steps)
            {
                m_groupId = groupId;
                m_required = required;
                m_steps = steps;
            }

            public void Execute(ICommandArgs args)
            {
                // The groups are the message elements whose ID equals the group id, kept in
                // message order.
                List<MsgElement> groups = args.MCPMessage.Elements.Where(e => e.ID == m_groupId).ToList();
                // When the message lacks an optional group, the step does nothing and no child
                // step runs.
                if (groups.Count == 0 && m_required)
                    throw new KeyNotFoundException("Required group does not exist: " + m_groupId);
                foreach (MsgElement group in groups)
                {
                    // Each group runs with its own args whose MCP message is the group's content,
                    // while State and the queue message pass through unchanged. AddField values
                    // set inside one group therefore carry over into the next group and into the
                    // steps after the ForEach.
                    ICommandArgs groupArgs = new CommandArgs(args.State, group.GetGroup(), args.MQMessage);
                    foreach (ICommand step in m_steps)
                        step.Execute(groupArgs);
                }
            }
        }
    }
}

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public interface IParameterBinding
    {
        string ParameterName { get; }
        void BindParameter(SqlParameter param, ICommandArgs args);
    }

    /// <summary>
    /// The steps of a one-by-one log: &lt;CallStoredProcedure name&gt; with &lt;param sqlDbType name&gt; whose value is
    /// &lt;valueSLFID path&gt; (an element of the message), &lt;specialValue&gt; (SpecialValueProvider) or
    /// &lt;valueFromVariable&gt; (a Join's variable); &lt;Join slfid with toVariable [default]/&gt;.
    /// </summary>
    public static class ActionFactory
    {
        /// <summary>
        /// Chooses the action by the element's local name; any other element throws
        /// NotSupportedException.
        /// </summary>
        public static ICommand Create(XPathNavigator nav)
        {
            switch (nav.LocalName)
            {
                case LogMeta.NonCommand_CallStoredProcedure:
                    CallStoredProcedureAction call = new CallStoredProcedureAction(nav.GetAttribute(LogMeta.NonCommand_CallStoredProcedure_Name, ""));
                    // Parameters are bound in document order, one binding per param element.
                    XPathNodeIterator parameters = nav.Select(LogMeta.NonCommand_Param);
                    while (parameters.MoveNext())
                    {
                        XPathNavigator param = parameters.Current;
                        string name = param.GetAttribute(LogMeta.NonCommand_Param_Name, "");
                        // Only the first child element decides where the value comes from; any
                        // further children are ignored.
                        XPathNavigator value = param.SelectSingleNode("*");
                        IParameterBinding binding;
                        // For valueSLFID the element text is the message element id and must parse
                        // as an integer; its optional path attribute is passed along.
                        if (value.LocalName == LogMeta.Command_ValueSLFID)
                            binding = new BindParamFromMessage(int.Parse(value.Value), name, value.GetAttribute(LogMeta.Command_ValueSLFID_Path, ""));
                        else if (value.LocalName == LogMeta.Command_SpecialValue)
                            binding = new BindParamFromSpecialValue(name, value.Value);
                        else if (value.LocalName == LogMeta.NonCommand_ValueFromVariable)
                            binding = new BindParamFromVariable(name, value.Value);
                        else
                            throw new NotSupportedException("Unsupported parameter value: " + value.OuterXml);
                        // The SQL type comes from the param's sqlDbType attribute, and an unknown
                        // type name stops the whole CallStoredProcedure from being built.
                        call.AddParamBinding(SqlDbTypeOf(param.GetAttribute(LogMeta.NonCommand_Param_SqlDbType, "")), binding);
                    }
                    return call;
                case LogMeta.NonCommand_Join:
                    JoinValueAction join = new JoinValueAction(int.Parse(nav.GetAttribute(LogMeta.NonCommand_SLFID, "")),
                        nav.GetAttribute(LogMeta.NonCommand_With, ""), nav.GetAttribute(LogMeta.NonCommand_ToVariable, ""));
                    // Default is set only when the attribute is present and non-empty, so an empty
                    // default attribute behaves like a missing one.
                    if (nav.GetAttribute("default", "").Length > 0) join.Default = nav.GetAttribute("default", "");
                    return join;
            }
            throw new NotSupportedException("Unsupported xmlElement: " + nav.OuterXml);
        }

        /// <summary>
        /// Maps the metadata's type names to SqlDbType by exact, case-sensitive string match; any
        /// name not listed throws.
        /// </summary>
        static SqlDbType SqlDbTypeOf(string name)
        {
            switch (name)
            {
                case LogMeta.SQLDataType_Char: return SqlDbType.Char;
                case LogMeta.SQLDataType_Nchar: return SqlDbType.NChar;
                case LogMeta.SQLDataType_Varchar: return SqlDbType.VarChar;
                case LogMeta.SQLDataType_Nvarchar: return SqlDbType.NVarChar;
                case LogMeta.SQLDataType_Bit: return SqlDbType.Bit;
                case LogMeta.SQLDataType_Int: return SqlDbType.Int;
                case LogMeta.SQLDataType_Smallint: return SqlDbType.SmallInt;
                case LogMeta.SQLDataType_Tinyint: return SqlDbType.TinyInt;
                case LogMeta.SQLDataType_Datetime: return SqlDbType.DateTime;
                case LogMeta.SQLDataType_Binary: return SqlDbType.Binary;
                case LogMeta.SQLDataType_Bigint: return SqlDbType.BigInt;
            }
            throw new NotSupportedException("Unsupported sqlDbType: " + name);
        }

        class BindParamFromSpecialValue : IParameterBinding
        {
            readonly string m_name, m_specialValue;

            public BindParamFromSpecialValue(string name, string specialValue)
            {
                m_name = name;
                m_specialValue = specialValue;
            }

            public string ParameterName { get { return m_name; } }

            public void BindParameter(SqlParameter param, ICommandArgs args)
            {
                // The special value is resolved again on every binding, from the current message
                // and state.
                param.Value = SpecialValueProvider.GetValue(m_specialValue, args);
            }
        }

        class BindParamFromVariable : IParameterBinding
        {
            readonly string m_name, m_variable;

            public BindParamFromVariable(string name, string variable)
            {
                m_name = name;
                m_variable = variable;
            }

            public string ParameterName { get { return m_name; } }

            public void BindParameter(SqlParameter param, ICommandArgs args)
            {
                string value;
                // Reads the variable from the local variables of the one-by-one state, where a
                // Join earlier in the same message puts it. An absent variable is sent as SQL NULL
                // instead of failing. State must be a OneByOneCommandArgs, or the cast throws
                // InvalidCastException.
                param.Value = ((OneByOneCommandArgs)args.State).Context.LocalVariables.TryGetValue(m_variable, out value) ? (object)value : DBNull.Value;
            }
        }
    }
}
