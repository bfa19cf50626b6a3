/*
 * String constants for the element and attribute names of the log metadata XML, grouped into log
 * kinds, version attributes, command names, non-command names and SQL type names.
 */
namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class LogMeta
    {
        /// <summary>
        /// LogMetaHelper builds its XPath queries from these two element names, and LogSignature
        /// parses the same text into LogType.
        /// </summary>
        public const string NonBatchLog = "NonBatchLog";
        public const string BatchLog = "BatchLog";

        /// <summary>
        /// LogMetaHelper reads the major and minor attributes through these constants but spells
        /// "name" and "msgID" inline.
        /// </summary>
        public const string LogVersion_Name = "name";
        public const string LogVersion_MsgID = "msgID";
        public const string LogVersion_Major = "major";
        public const string LogVersion_Minor = "minor";

        //command:
        public const string Command_AddField = "AddField";
        public const string Command_SpecialValue = "specialValue";
        public const string Command_ValueFromVariable = "valueFromVariable";
        public const string Command_BulkInsert = "BulkInsert";
        public const string Command_BulkInsert_Destination = "destination";
        public const string Command_Field = "Field";
        public const string Command_Field_Name = "name";
        public const string Command_Field_DataType = "dataType";
        public const string Command_ValueSLFID = "valueSLFID";
        public const string Command_ValueSLFID_Path = "path";
        public const string Command_ValueSLFID_Path_Root = "/";
        public const string Command_StaticValue = "staticValue";
        public const string Command_ForEach = "ForEach";
        public const string Command_ForEach_Path = "path";
        public const string Command_ForEach_Required = "required";

        //non-command:
        public const string NonCommand_CallStoredProcedure = "CallStoredProcedure";
        public const string NonCommand_CallStoredProcedure_Name = "name";

        public const string NonCommand_ValueFromVariable = "valueFromVariable";

        public const string NonCommand_Param = "param";
        public const string NonCommand_Param_SqlDbType = "sqlDbType";
        public const string NonCommand_Param_Name = "name";

        public const string NonCommand_ForEach = "ForEach";

        public const string NonCommand_Join = "Join";

        //sqlDataType
        public const string SQLDataType_Char = "char";
        public const string SQLDataType_Nchar = "nchar";
        public const string SQLDataType_Varchar = "varchar";
        public const string SQLDataType_Nvarchar = "nvarchar";
        public const string SQLDataType_Bit = "bit";
        public const string SQLDataType_Int = "int";
        public const string SQLDataType_Smallint = "smallint";
        public const string SQLDataType_Tinyint = "tinyint";
        public const string SQLDataType_Datetime = "datetime";
        public const string SQLDataType_Binary = "binary";
        public const string SQLDataType_Bigint = "bigint";

        public const string NonCommand_SLFID = "slfid";
        public const string NonCommand_With = "with";
        public const string NonCommand_ToVariable = "toVariable";

        /// <summary>
        /// Several constants here share the same text under different names, such as "path",
        /// "name", "ForEach" and "valueFromVariable", so a string equal to one of them also equals
        /// the others.
        /// </summary>
        public const string NonCommand_Path = "path";
        public const string NonCommand_Required = "required";
        public const string NonCommand_True = "true";
        public const string NonCommand_WhenExitLoop = "WhenExitLoop";
    }
}
