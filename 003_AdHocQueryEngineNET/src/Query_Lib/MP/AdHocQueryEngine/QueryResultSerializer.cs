/*
 * Writes a query result, from either an open data reader or a DataTable, to a file as XML or as
 * tab-separated text. The abstract base keeps the target path, a table name and an
 * IResultTranslator, and GetSerializerByType picks the concrete writer from the requested format.
 * Every writer routes header names and cell values through the translator before writing, so the
 * output holds display names rather than raw column names or codes. Each serialize call creates or
 * overwrites the file at FilePath, closes it before returning, and passes any exception on to the
 * caller after printing its message to the console.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    using System;
    using System.Data;
    using System.IO;
    using System.Xml;
    using System.Data.Common;
    using System.Collections;
    using log4net;

    /// <summary>
    /// Summary description for QueryResultSerializer.
    /// </summary>
    public abstract class QueryResultSerializer
    {
        private ResultSerializeType m_serializeType;
        private string m_serializedFilePath;
        private string m_tableName;
        private IResultTranslator m_translator;

        /// <summary>
        /// Stores its arguments as given; none is checked for null here, and every serialize call
        /// uses the translator.
        /// </summary>
        public QueryResultSerializer(ResultSerializeType type, string filePath, string tableName, IResultTranslator translator)
        {
            m_serializeType = type;
            m_serializedFilePath = filePath;
            m_tableName = tableName;
            m_translator = translator;
        }

        #region Static Methods

        /// <summary>
        /// Delegates to the full overload with empty strings for the class name and library path.
        /// </summary>
        public static QueryResultSerializer GetSerializerByType(
            ResultSerializeType type, string filePath, string tableName, IResultTranslator translator)
        {
            return GetSerializerByType(type, filePath, tableName, translator, "", "");
        }

        public static QueryResultSerializer GetSerializerByType(
            ResultSerializeType type, string filePath, string tableName, IResultTranslator translator, string className, string libPath)
        {
            // RST_CSV yields the CSV writer; RST_XML and every other value yield the XML writer.
            switch (type)
            {
                case ResultSerializeType.RST_XML:
                    return new ResultXMLSerializer(filePath, tableName, translator);
                case ResultSerializeType.RST_CSV:
                    return new ResultCSVSerializer(filePath, tableName, translator);
                default:
                    return new ResultXMLSerializer(filePath, tableName, translator);
            }
        }

        #endregion

        #region Properties

        public ResultSerializeType Type
        {
            get
            {
                return m_serializeType;
            }
        }

        public string FilePath
        {
            get
            {
                return m_serializedFilePath;
            }
            set
            {
                m_serializedFilePath = value;
            }
        }

        public string TableName
        {
            get
            {
                return m_tableName;
            }
        }

        public IResultTranslator Translator
        {
            get
            {
                return m_translator;
            }
            set
            {
                m_translator = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The reader overload takes object; the concrete writers cast it with as to DbDataReader,
        /// so any other type leaves them with null and the first read throws.
        /// </summary>
        public abstract bool serialize(object reader);
        public abstract bool serialize(DataTable table);

        #endregion
    }

    /// <summary>
    /// Serialize a data result set to a XML file
    /// </summary>
    public class ResultXMLSerializer : QueryResultSerializer
    {
        /// <summary>
        /// Output shape: QueryResults wraps one VIEW, which holds one ITEM per row, each holding
        /// one FIELD per column with a DisplayName attribute.
        /// </summary>
        public const string ROOT_ELEMENT_NAME = "QueryResults";
        public const string VIEW_ELEMENT_NAME = "VIEW";
        public const string ITEM_ELEMENT_NAME = "ITEM";
        public const string FIELD_ELEMENT_NAME = "FIELD";
        public const string DISPLAY_NAME_ATTR_NAME = "DisplayName";

        public ResultXMLSerializer(string filePath, string tableName, IResultTranslator translator)
            : base(ResultSerializeType.RST_XML, filePath, tableName, translator)
        {
        }

        /// <summary>
        /// Field display names are gathered while the reader is on its first row, so that row is
        /// written separately and caches them in fieldNameEngineStyle; later rows reuse the cached
        /// names by column index. With no rows the file holds just the root and the VIEW element
        /// with its display name.
        /// </summary>
        public override bool serialize(object reader)
        {
            bool ret = true;

            XmlWriter writer = null;
            FileStream fileStream = null;
            DbDataReader dbReader = reader as DbDataReader;

            // Translated header names in column order, filled only during the first row.
            ArrayList fieldNameEngineStyle = new ArrayList();

            try
            {
                // FileMode.Create truncates an existing file; the text is written as UTF-16.
                fileStream = new FileStream(FilePath, FileMode.Create);
                writer = new XmlTextWriter(fileStream, System.Text.Encoding.Unicode);
                writer.WriteStartElement(ROOT_ELEMENT_NAME);
                writer.WriteStartElement(VIEW_ELEMENT_NAME);
                // The view name comes from this serializer's TableName, not from the reader.
                writer.WriteAttributeString(DISPLAY_NAME_ATTR_NAME, Translator.GetViewDisplayNameById(TableName));
                if (dbReader.Read())
                {
                    // pre-read first row.
                    writer.WriteStartElement(ITEM_ELEMENT_NAME);
                    for (int i = 0; i < dbReader.FieldCount; i++)
                    {
                        // Write field element.
                        writer.WriteStartElement(FIELD_ELEMENT_NAME);

                        // Write field header.
                        string strHeader = Translator.GetFieldDisplayNameById(dbReader.GetName(i));
                        fieldNameEngineStyle.Add(strHeader);
                        writer.WriteAttributeString(DISPLAY_NAME_ATTR_NAME, strHeader);

                        // Write field value.
                        string strValue = string.Empty;
                        // A non-null boolean is written as 1 or 0 before translation; a null value
                        // falls to the else branch, where DBNull converts to an empty string.
                        if (dbReader.GetFieldType(i) == System.Type.GetType("System.Boolean") && !dbReader.IsDBNull(i))
                        {
                            strValue = Convert.ToInt32(dbReader.GetBoolean(i)).ToString();
                        }
                        else
                        {
                            strValue = dbReader[i].ToString();
                        }
                        // Translation is keyed by the raw column name, not by the display name.
                        writer.WriteValue(Translator.GetValueDisplayNameByValue(dbReader.GetName(i), strValue));

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                // Continues from the second row; the first was consumed by the Read above.
                while (dbReader.Read())
                {
                    writer.WriteStartElement(ITEM_ELEMENT_NAME);
                    for (int i = 0; i < dbReader.FieldCount; i++)
                    {
                        // Write field element.
                        writer.WriteStartElement(FIELD_ELEMENT_NAME);

                        // Write field header.
                        string strHeader = fieldNameEngineStyle[i].ToString();
                        writer.WriteAttributeString(DISPLAY_NAME_ATTR_NAME, strHeader);

                        // Write field value.
                        string strValue = string.Empty;
                        if (dbReader.GetFieldType(i) == System.Type.GetType("System.Boolean") && !dbReader.IsDBNull(i))
                        {
                            strValue = Convert.ToInt32(dbReader.GetBoolean(i)).ToString();
                        }
                        else
                        {
                            strValue = dbReader[i].ToString();
                        }
                        writer.WriteValue(Translator.GetValueDisplayNameByValue(dbReader.GetName(i), strValue));

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                // Closes VIEW and then the root element, in reverse order of opening.
                writer.WriteEndElement();
                writer.WriteEndElement();

            }
            catch (Exception e)
            {
                ret = false;
                Console.WriteLine(e.Message);
                // The message is printed and the exception rethrown, so the method returns only
                // true and callers see failures as exceptions.
                throw e;
            }
            finally
            {
                // Closing the writer first flushes its buffered output to the stream before the
                // stream itself is closed.
                if (writer != null)
                {
                    writer.Close();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Unlike the reader overload, headers come from each column's Caption, the view name from
        /// the table's own TableName, and booleans get no special case, so they reach the
        /// translator as their ToString text, True or False.
        /// </summary>
        public override bool serialize(DataTable table)
        {
            bool ret = true;

            XmlWriter writer = null;
            FileStream fileStream = null;

            try
            {
                fileStream = new FileStream(FilePath, FileMode.Create);
                writer = new XmlTextWriter(fileStream, System.Text.Encoding.Unicode);
                writer.WriteStartElement(ROOT_ELEMENT_NAME);
                writer.WriteStartElement(VIEW_ELEMENT_NAME);
                writer.WriteAttributeString(DISPLAY_NAME_ATTR_NAME, Translator.GetViewDisplayNameById(table.TableName));

                // Each row repeats the header display names, looked up through the translator for
                // every cell.
                foreach (DataRow row in table.Rows)
                {
                    writer.WriteStartElement(ITEM_ELEMENT_NAME);
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        // Write field element.
                        writer.WriteStartElement(FIELD_ELEMENT_NAME);

                        // Write field header.
                        writer.WriteAttributeString(DISPLAY_NAME_ATTR_NAME, Translator.GetFieldDisplayNameById(table.Columns[i].Caption));

                        // Cell Value to be localized
                        writer.WriteValue(Translator.GetValueDisplayNameByValue(table.Columns[i].ColumnName, row[i].ToString()));

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                ret = false;
                Console.WriteLine(e.Message);
                throw e;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }

            return ret;
        }
    }

    /// <summary>
    /// Serialize a data result set to a CSV file
    /// </summary>
    public class ResultCSVSerializer : QueryResultSerializer
    {
        /// <summary>
        /// The delimiter holds a tab character, so the output is tab-separated text.
        /// </summary>
        private const string DILEMETER_COMMA = "\t";

        public ResultCSVSerializer(string filePath, string tableName, IResultTranslator translator)
            : base(ResultSerializeType.RST_CSV, filePath, tableName, translator)
        {
        }

        /// <summary>
        /// Doubles each double quote so the value can sit inside quotes: He said "hi" becomes He
        /// said ""hi"". Null is returned unchanged.
        /// </summary>
        private string RefineContent(string strContent)
        {
            if (strContent == null)
                return strContent;

            if (strContent.Contains("\""))
            {
                return strContent.Replace("\"", "\"\"");
            }

            return strContent;
        }

        /// <summary>
        /// Writes a header line of translated column names after a # column, then one line per row
        /// that begins with a 1-based line number. Int32 values are written bare, non-null booleans
        /// as a quoted translated 1 or 0, and everything else quoted with inner quotes doubled.
        /// Lines end with CR LF, and a reader with no rows yields only the header line.
        /// </summary>
        public override bool serialize(object reader)
        {
            bool ret = true;

            StreamWriter writer = null;
            FileStream fileStream = null;
            DbDataReader dbReader = reader as DbDataReader;

            try
            {
                fileStream = new FileStream(FilePath, FileMode.Create);
                writer = new StreamWriter(fileStream, System.Text.Encoding.Unicode);

                // Write output excel header.
                string strHeader = "#\t";
                writer.Write(strHeader);

                int i = 0;

                // The delimiter goes only between names, so no tab trails the last column.
                for (i = 0; i < dbReader.FieldCount; i++)
                {
                    writer.Write(Translator.GetFieldDisplayNameById(dbReader.GetName(i)));

                    if (i < dbReader.FieldCount - 1)
                        writer.Write(DILEMETER_COMMA);
                }

                // Write output excel row.
                writer.Write("\r\n");

                // Counts from 1 and increments after each row's number is written.
                long numLine = 1;
                while (dbReader.Read())
                {
                    writer.Write(numLine.ToString() + "\t");
                    numLine++;

                    for (i = 0; i < dbReader.FieldCount; i++)
                    {
                        Type t = dbReader.GetFieldType(i);
                        // Int32 values are written without quotes and without quote escaping.
                        if (typeof(System.Int32) == t)
                        {
                            writer.Write(Translator.GetValueDisplayNameByValue(dbReader.GetName(i), dbReader[i].ToString()));
                        }
                        else if (typeof(bool) == t && !dbReader.IsDBNull(i))
                        {
                            // The translated boolean text is quoted but not passed through
                            // RefineContent.
                            writer.Write("\"" + Translator.GetValueDisplayNameByValue(dbReader.GetName(i), Convert.ToInt32(dbReader.GetBoolean(i)).ToString()) + "\"");
                        }
                        else
                        {
                            string value = Translator.GetValueDisplayNameByValue(dbReader.GetName(i), dbReader[i].ToString());
                            value = RefineContent(value);
                            writer.Write("\"" + value + "\"");
                        }

                        // Same rule as the header: tabs only between values.
                        if (i < dbReader.FieldCount - 1)
                            writer.Write(DILEMETER_COMMA);
                    }
                    writer.Write("\r\n");
                }
            }
            catch (Exception e)
            {
                ret = false;
                Console.WriteLine(e.Message);
                throw e;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Same layout as the reader overload, with headers from column Captions and values keyed
        /// by ColumnName; there is no boolean branch, so booleans take the quoted path with their
        /// ToString text.
        /// </summary>
        public override bool serialize(DataTable table)
        {
            bool ret = true;

            StreamWriter writer = null;
            FileStream fileStream = null;

            try
            {
                fileStream = new FileStream(FilePath, FileMode.Create);
                writer = new StreamWriter(fileStream, System.Text.Encoding.Unicode);

                // Write output excel header.
                string strHeader = "#\t";
                writer.Write(strHeader);

                int i = 0;
                for (i = 0; i < table.Columns.Count; i++)
                {
                    writer.Write(Translator.GetFieldDisplayNameById(table.Columns[i].Caption));

                    if (i < table.Columns.Count - 1)
                        writer.Write(DILEMETER_COMMA);
                }

                // Write output excel row.
                writer.Write("\r\n");

                long numLine = 1;
                foreach (DataRow row in table.Rows)
                {
                    writer.Write(numLine.ToString() + "\t");
                    numLine++;

                    for (i = 0; i < table.Columns.Count; i++)
                    {
                        Type t = table.Columns[i].DataType;
                        if (typeof(System.Int32) == t)
                        {
                            writer.Write(Translator.GetValueDisplayNameByValue(table.Columns[i].ColumnName, row[i].ToString()));
                        }
                        else
                        {
                            string value = Translator.GetValueDisplayNameByValue(table.Columns[i].ColumnName, row[i].ToString());
                            value = RefineContent(value);
                            writer.Write("\"" + value + "\"");
                        }

                        if (i < table.Columns.Count - 1)
                            writer.Write(DILEMETER_COMMA);
                    }
                    writer.Write("\r\n");
                }
            }
            catch (Exception e)
            {
                ret = false;
                Console.WriteLine(e.Message);
                throw e;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }

            return ret;
        }
    }
}
