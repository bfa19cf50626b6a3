/*
 * Turns a query document into a SQL Server command. GetQueryCommand creates a fresh QueryCommand,
 * parseDocToCommand assembles the SELECT, FROM, WHERE, GROUP BY and ORDER BY text, and count
 * queries are then derived by rewriting the finished text. Logical view and field IDs are mapped
 * to physical names and xs: types through the XSDLoader, while operator, functor and value-set
 * definitions come from the UIMetaQuery. Each value that is not written into the text as a literal
 * becomes a typed QueryParameter added to m_queryCommand.Params, and its generated name is spliced
 * into the text. Collection criteria add access-control subqueries chosen from database functions
 * and web session values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using log4net;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WFUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class TSQLQueryCommandCreator : IQueryCommandCreator
    {
        /// <summary>
        /// Invariant name of the ADO.NET SQL Server provider, stored on each command this class
        /// builds.
        /// </summary>
        private const string QUERY_PROVIDER_NAME = "System.Data.SqlClient";
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(TSQLQueryCommandCreator));
        /// <summary>
        /// Schema metadata: maps logical view and field IDs to physical names and to xs: type
        /// names.
        /// </summary>
        private XSDLoader m_xsdLoader;
        /// <summary>
        /// UI metadata: supplies operator strings, functor strings, value sets and control types.
        /// </summary>
        private UIMetaQuery m_uiMetaQuery;
        /// <summary>
        /// The command being built by the current GetQueryCommand call. The private parsers append
        /// parameters to it, so they work only after GetQueryCommand has created it.
        /// </summary>
        private QueryCommand m_queryCommand;

        /// <summary>
        /// Configures log4net from the application configuration, then loads both metadata files
        /// from the paths held in ConfigrationAdHocQuery.
        /// </summary>
        public TSQLQueryCommandCreator()
        {
            log4net.Config.XmlConfigurator.Configure();
            m_xsdLoader = XSDLoader.LoadXml(ConfigrationAdHocQuery.CIConfigurationPath);
            m_uiMetaQuery = UIMetaQuery.LoadXml(ConfigrationAdHocQuery.UIMetaQueryPath);
        }

        /// <summary>
        /// Argument order: the UI meta file comes first and the schema file second, the reverse of
        /// the order in which they are loaded.
        /// </summary>
        public TSQLQueryCommandCreator(string metaFilePath, string schemaFilePath)
        {
            log4net.Config.XmlConfigurator.Configure();
            m_xsdLoader = XSDLoader.LoadXml(schemaFilePath);
            m_uiMetaQuery = UIMetaQuery.LoadXml(metaFilePath);
        }

        public QueryCommand GetQueryCommand(
                  QueryDocWrapper docWrapper,
                  string connStr)
        {
            m_logger.Info("==> TSQLQueryCommandCreator::GetQueryCommand()");
            // A new command for each call, so parameters from an earlier document never carry
            // over. It must exist before parseDocToCommand runs, because the criteria parsers add
            // parameters to it.
            m_queryCommand = new QueryCommand();
            m_queryCommand.ConnString = connStr;
            m_queryCommand.ProviderName = QUERY_PROVIDER_NAME;

            parseDocToCommand(docWrapper, connStr);

            // Runs after parseDocToCommand because the count queries are built by cutting up the
            // finished command text.
            m_queryCommand.SelectCountCmdText = getSelectCountQueryString(m_queryCommand.CommandText);

            m_logger.Info("<== TSQLQueryCommandCreator::GetQueryCommand()");

            return m_queryCommand;
        }

        /// <summary>
        /// Builds the whole statement in fixed clause order and stores it on m_queryCommand, adding
        /// parameters along the way. The shape is SELECT [DISTINCT] [TOP n] list FROM source
        /// [ViewID] [WHERE ...] [Group By ...] [Order By ...]. A SelectTopN of 0 means no TOP is
        /// written.
        /// </summary>
        private void parseDocToCommand(QueryDocWrapper docWrapper, string connStr)
        {
            string cmdText = "SELECT ";

            //if distinct
            if (docWrapper.SelectDistinct)
                cmdText += "DISTINCT ";

            // if topN
            if (docWrapper.SelectTopN != 0)
               cmdText = cmdText + "TOP " + docWrapper.SelectTopN + " ";

            // select fields
            cmdText += SelectClauseParser(docWrapper.ViewID, docWrapper.SelectClause);
            
            cmdText += " FROM ";

            // FROM viewString
            switch (docWrapper.ViewType)
            {
                case ViewType.AtomView:
                    // An atom view is referenced by its bracketed physical table or view name.
                    cmdText =  cmdText + "[" + m_xsdLoader.GetViewPhysicalName(docWrapper.ViewID) + "]";
                    break;
                case ViewType.FunctionView:
                    // A function view becomes a table-valued function call, whose parameters
                    // getITVF resolves and registers.
                    cmdText += getITVF(docWrapper, connStr);
                    break;
                default:
                    string error = string.Format("ViewType is not defined. doc guid={0}",
                        docWrapper.Guid);
                    m_logger.Error(error);
                    // Any other view type stops the build; the document guid is logged and carried
                    // in the exception.
                    throw new AdHocQueryException(error);
            }//switch
            // The logical view ID is written as the table alias after the source.
            cmdText = cmdText + " [" + docWrapper.ViewID + "]";


            // WHERE criteriaString
            string criteriaString = string.Empty;
            
            // normal case
            if (docWrapper.BraceList.Count > 0)
            {
                // When brace groups exist they replace the plain criteria entirely, and
                // WhereClause is not read at all.
                criteriaString = this.criteriaParserWithBrace(docWrapper, connStr);
            }
            else
            {
                criteriaString = this.criteriaParser(docWrapper, docWrapper.WhereClause.CriterionCollection, connStr);
            }

            // A document whose criteria produce no text gets no WHERE keyword.
            if (criteriaString != string.Empty)
            {
                cmdText += " WHERE ";
                cmdText += criteriaString;
            }


            // GROUP BY
            if (docWrapper.GroupByClause != string.Empty)
            {
                // The helpers that build count queries upper-case the text first, so this
                // mixed-case "Group By" and "Order By" are still found by them.
                cmdText += " Group By ";
                cmdText += GroupByClauseParser(docWrapper.ViewID, docWrapper.GroupByClause);
            }

            // ORDER BY
            if (docWrapper.OrderByClause != string.Empty)
            {
                cmdText += " Order By ";
                cmdText += OrderByClauseParser(docWrapper.ViewID, docWrapper.OrderByClause);
            }
            
            m_queryCommand.CommandText = cmdText;
        }//parseDocToCommand()

        /// <summary>
        /// Picks the count strategy. Any GROUP BY in the upper-cased text selects one distinct
        /// count per grouping field; otherwise a single COUNT(*) query is built.
        /// </summary>
        private string[] getSelectCountQueryString(string sql)
        {
            // convert to upper case
            string copy = sql.ToUpper();

            if (copy.Contains("GROUP BY"))
            {
                return getGroupBySelectCountQueryString(sql);
            }
            return getSimpleSelectCountQueryString(sql);
        }

        /// <summary>
        /// One count query per GROUP BY field. Example: "SELECT [a] AS [A] FROM [t] [V] Group By
        /// [a], [b] Order By [a] ASC" gives "SELECT COUNT(DISTINCT [a]) FROM [t] [V] " and "SELECT
        /// COUNT(DISTINCT [b]) FROM [t] [V] ".
        /// </summary>
        private string[] getGroupBySelectCountQueryString(string sql)
        {
            string noOrderByStr;
            string[] result;

            // LastIndexOf finds the trailing ORDER BY that parseDocToCommand appends last;
            // everything from there to the end is dropped.
            string copy = sql.ToUpper();

            // noOrderByStr = sql remove "ORDER BY" clause
            int nIndexOrderBy = copy.LastIndexOf("ORDER BY");

            // check if "ORDER BY" exist
            if (nIndexOrderBy != -1)
            {
                // remove "ORDER BY" and string behind it.
                noOrderByStr = sql.Remove(nIndexOrderBy);
            }
            else
            {
                // keep it
                noOrderByStr = sql;
            }

            copy = noOrderByStr.ToUpper();
            int nIndexGroupBy = copy.LastIndexOf("GROUP BY");

            // 8 is the length of "GROUP BY", so the field list starts right after the keyword and
            // runs to the end of the ORDER BY-free text.
            string groupByFields = noOrderByStr.Substring(nIndexGroupBy + 8);

            // remove "GROUP BY" and string behind it.
            noOrderByStr = noOrderByStr.Remove(nIndexGroupBy);

            // split fields from string behind "GORUP BY"
            string[] groupByFieldArray = groupByFields.Split(',');

            // field number = 0
            if (groupByFieldArray == null)
            {
                result = new string[1];
                result[0] = string.Empty;
                return result;
            }

            copy = noOrderByStr.ToUpper();
            // The outer FROM is found after both trailing clauses are removed. Each count query
            // therefore keeps the source, alias and WHERE, and drops grouping and ordering.
            int nIndexFrom = indexOfOuterFrom(copy);

            string fromStr = noOrderByStr.Substring(nIndexFrom);

            result = new string[groupByFieldArray.Length];

            for (int i = 0; i < groupByFieldArray.Length; i++)
            {
                // trim
                string countMember = groupByFieldArray[i].Trim();

                // beginning of select count(*) string
                result[i] = "SELECT COUNT(DISTINCT ?Field) " + fromStr;
                // The local ?Field marker is replaced by the trimmed grouping column, such as [b],
                // giving a distinct count of that column over the same rows.
                result[i] = result[i].Replace("?Field", countMember);
            }//for

            return result;
        }//getGroupBySelectCountQueryString

        /// <summary>
        /// Builds one COUNT(*) query. Example: "SELECT [a] AS [A] FROM [t] [V] WHERE x Order By [a]
        /// ASC" becomes "SELECT COUNT(*) FROM [t] [V] WHERE x". With DISTINCT or TOP, the query
        /// minus its ORDER BY is wrapped instead, as "SELECT COUNT(*) FROM (SELECT DISTINCT ...) AS
        /// [CountSource]".
        /// </summary>
        private string[] getSimpleSelectCountQueryString(string sql)
        {
            string[] counts = new string[1];

            // beginning of select count(*) string
            string begin = "SELECT COUNT(*) ";

            // convert to upper case
            string copy = sql.ToUpper();

            int nIndexFrom = indexOfOuterFrom(copy);

            // special case, impossible
            if (nIndexFrom == -1)
            {
                counts[0] = string.Empty;
                return counts;
            }

            // COUNT(*) takes no ORDER BY
            int nIndexOrderBy = copy.LastIndexOf(" ORDER BY ");
            // Only an ORDER BY after the outer FROM is cut off; one found earlier leaves the text
            // whole. The prefix checks below are ordinal on upper-cased text and match the exact
            // "SELECT DISTINCT " and "SELECT TOP " openings that parseDocToCommand writes.
            string noOrderBy = nIndexOrderBy > nIndexFrom ? sql.Substring(0, nIndexOrderBy) : sql;
            // DISTINCT and TOP bound the result, so count the rows of the whole query
            if (copy.StartsWith("SELECT DISTINCT ", StringComparison.Ordinal) || copy.StartsWith("SELECT TOP ", StringComparison.Ordinal))
                counts[0] = begin + "FROM (" + noOrderBy + ") AS [CountSource]";
            else
                counts[0] = begin + noOrderBy.Substring(nIndexFrom);

            return counts;

        }//getSimpleSelectCountQueryString()

        /// <summary>
        /// Returns the index of the F in the first " FROM " that lies at parenthesis depth 0 and
        /// outside [..] identifiers and '..' literals, or -1 if there is none. Example: in "SELECT
        /// COUNT([X FROM Y]) AS [N] FROM [T]" the bracketed occurrence is skipped and the index of
        /// the last FROM is returned. The match is ordinal, so callers pass upper-cased text. A
        /// doubled '' closes and reopens a literal, so the scan stays inside it.
        /// </summary>
        private static int indexOfOuterFrom(string upperSql)
        {
            bool inBracket = false, inQuote = false;
            int depth = 0;
            for (int i = 0; i < upperSql.Length; i++)
            {
                char c = upperSql[i];
                if (inBracket) { if (c == ']') inBracket = false; }
                else if (inQuote) { if (c == '\'') inQuote = false; }
                else if (c == '[') inBracket = true;
                else if (c == '\'') inQuote = true;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0 && string.CompareOrdinal(upperSql, i, " FROM ", 0, 6) == 0) return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// Fallback select list for a document that names no fields. It lists every field of the
        /// view's logical field set whose SelectType is not notSelected, as [physical] AS
        /// [FieldID], separated by commas, and returns an empty string if none qualify.
        /// </summary>
        private string getSelectStar(string viewID)
        {
            string selectString = string.Empty;
            FieldSet fieldSet;
            m_uiMetaQuery.GetLogicFieldSetByViewID(viewID, out fieldSet);

            string fieldFormat="[{0}] AS [{1}]";
            for(int i = 0;i < fieldSet.Count; i++)
            {
                if(fieldSet[i].SelectType != FieldSelectType.notSelected )
                {
                    selectString += string.Format(fieldFormat,
                        m_xsdLoader.GetFieldPhysicalName(viewID, fieldSet[i].FieldID), fieldSet[i].FieldID);
                    selectString += ",";
                }
            }

            // The trailing comma after the last field is removed only when at least one field was
            // added.
            if(selectString.Length != 0)
                // remove last ','
                selectString = selectString.Substring(0, selectString.Length - 1);
            
            return selectString;
        }

        private string SelectClauseParser(string viewID, SelectClause selectFieldSet)
        {
            string selectString = string.Empty;
            if( selectFieldSet.Count == 0 )
            {
                selectString = getSelectStar(viewID);
            }

            for (int i = 0; i < selectFieldSet.Count; i++)
            {
                string tmpSelectString = string.Empty;
                string tmpFunctorString = string.Empty;
                string tmpAliasString = string.Empty;

                if (selectFieldSet[i].FieldID != string.Empty)
                {
                    tmpSelectString = m_xsdLoader.GetFieldPhysicalName(viewID, selectFieldSet[i].FieldID);
                    tmpSelectString = "[" + tmpSelectString + "]";
                }
                else if(selectFieldSet[i].FixedValue != string.Empty)
                {
                    tmpSelectString = selectFieldSet[i].FixedValue;
                }


                if(selectFieldSet[i].FunctorID != null && selectFieldSet[i].FunctorID != string.Empty)
                {
                    FunctorInfo functorInfo = default(FunctorInfo);
                    m_uiMetaQuery.GetFunctorInfo(selectFieldSet[i].FunctorID, ref functorInfo);

                    tmpFunctorString = functorInfo.FunctorString;
                    // The @FIELD marker in the functor string takes the already bracketed column
                    // or the fixed value.
                    tmpSelectString = tmpFunctorString.Replace("@FIELD", tmpSelectString);

                }
                if (i != 0)
                    selectString += ", ";

                selectString += tmpSelectString;
                if(selectFieldSet[i].AliasName != null && selectFieldSet[i].AliasName != string.Empty)
                {
                    tmpAliasString = selectFieldSet[i].AliasName;
                }
                else
                {
                    tmpAliasString = selectFieldSet[i].FieldID;
                }

                selectString = selectString + " AS [" + tmpAliasString + "]";
            }

            return selectString;
        }

        /// <summary>
        /// Builds the function-view call. It starts from the physical function text and replaces
        /// each parameter's physical name in it with either the keyword default or a generated SQL
        /// parameter name. This is plain text replacement, so a physical parameter name absent from
        /// the text leaves the call unchanged.
        /// </summary>
        private string getITVF(QueryDocWrapper doc,string connStr)
        {
            string itvf = m_xsdLoader.GetViewPhysicalName(doc.ViewID);

            if (doc.ParameterClause.Count != 0)
            {
                foreach (Parameter para in doc.ParameterClause)
                {
                    string paraName = m_xsdLoader.GetFieldPhysicalName(doc.ViewID, para.name);
                    string paraType = m_xsdLoader.GetFieldType(doc.ViewID, para.name);
                    string paraValue = para.Value;

                    // cal ui_value in ui_meta_query.xml
                    if (paraValue.Contains("%"))
                    { 
                        // A value containing % is a macro resolved through the value set tied to
                        // the parameter's control type, using the database at connStr. Without a
                        // value set the value passes through unchanged.
                        string control_type = m_uiMetaQuery.GetControlTypeByParaName(
                                           doc.ViewID, para.name);
                   
                        string value_set_id = m_uiMetaQuery.GetValueSetIdByControlType(
                                           control_type);
                        if (value_set_id != string.Empty)
                        {
                            paraValue = m_uiMetaQuery.GetDynamicValue(value_set_id, paraValue,
                                                                    connStr);
                        }

                        if (paraType == "xs:dateTime")
                        {
                            m_logger.DebugFormat("ITVF date cal from db: {0}", paraValue);
                        
                            // The resolved date is parsed with the current culture and rewritten
                            // with the invariant culture, whose default MM/dd/yyyy HH:mm:ss form
                            // the en-US parse below reads back.
                            DateTime temp = DateTime.Parse(paraValue);
                            paraValue = temp.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            m_logger.DebugFormat("ITVF date parse again: {0}", paraValue);
                        }
                    }

                    // A default parameter becomes the T-SQL keyword default, and no QueryParameter
                    // is created for it.
                    if (para.DefaultValue == true)
                    {
                        paraValue = "default";
                    }
                    else
                    {
                        // Only the four listed xs: types are accepted; any other schema type stops
                        // the build with an AdHocQueryException.
                        switch (paraType)
                        {
                            case "xs:string":
                            case "xs:integer":
                            case "xs:decimal":
                                break;
                            case "xs:dateTime":
                                m_logger.DebugFormat("Get xs:datetime, string = {0}", 
                                    paraValue);

                                DateTime dateValue = DateTime.Parse(paraValue,
                                                new System.Globalization.CultureInfo("en-US", true),
                                                System.Globalization.DateTimeStyles.NoCurrentDateDefault);

                                // Dates are rewritten in a fixed yyyy-MM-ddTHH:mm:ss form, so the
                                // value no longer depends on the culture it was typed in.
                                paraValue = dateValue.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US", true));
                                break;
                            default:
                                string error = string.Format(
                                    "Data type is not defined in xsd. type = {0}",
                                    paraType.ToString());
                                m_logger.Error(error);
                                throw new AdHocQueryException(error);
                        }//switch(paraType)

                        m_logger.DebugFormat("ITVF date final: {0}", paraValue);

                        QueryParameter queryPara = new QueryParameter();
                        queryPara.ParamType = convertXsdTypeToDbType(paraType);

                        // WFQueryCount must be empty or an integer string; int.Parse throws on
                        // anything else.
                        int wfQueryCount = 0;
                        if (doc .WFQueryCount != "")
                        {
                            wfQueryCount = int.Parse(doc.WFQueryCount);
                            
                        }
                        // Only for the SummaryToExport view in a WFExport result with a positive
                        // count is the count appended to the template file name after a semicolon,
                        // as in name;3.
                        if ((doc.ViewID == "SummaryToExport") && (wfQueryCount > 0) && (paraName == "@TemplateFileName") && (doc.ResultType == "WFExport"))
                        {
                            paraValue = paraValue + ";" + doc.WFQueryCount;
                        }

                        queryPara.ParamValue = paraValue;

                        // Params.Add returns the stored parameter, and its ParamName is the
                        // placeholder written into the function text.
                        queryPara = m_queryCommand.Params.Add(queryPara);
                        paraValue = queryPara.ParamName;
                    }//if
                    
                    // For a default parameter, paraValue holds the word default at this point.
                    itvf = itvf.Replace(paraName, paraValue);
                }
            }

            return itvf;
        }//getITVF()

        #region "ACL"
        /// <summary>
        /// Check whether the user can access the root node.
        /// </summary>
        /// <Param name="UserGuid">UserGuid</Param>
        private bool IsAccessRoot(string connStr, string UserGuid)
        {
            // Runs the scalar function fn_IsAccessRoot for the user and returns true only when the
            // first column of the first row reads "1". A null guid is sent as an empty string. Any
            // exception is logged at debug level and yields false.
            bool isAccessRoot = false;

            using (SqlConnection connection = new SqlConnection(connStr))
            {
                string strSql = "select dbo.fn_IsAccessRoot (@UserGuid)";
                SqlDataReader oleDBReader = null;

                try
                {
                    connection.Open();
                    SqlCommand cmd = connection.CreateCommand();
                    cmd.Parameters.AddWithValue("@UserGuid", UserGuid ?? string.Empty);
                    cmd.CommandText = strSql;
                    oleDBReader = cmd.ExecuteReader();
                    if (oleDBReader.Read() && oleDBReader[0].ToString().Equals("1"))
                    {
                        isAccessRoot = true;
                    }
                }
                catch (Exception ex)
                {
                    m_logger.DebugFormat("Open DB failed:{0}", ex.Message.ToString());
                }
                finally
                {
                    // The reader is closed here, and the using block disposes the connection.
                    if (oleDBReader != null)
                        oleDBReader.Close();
                }
            }

            return isAccessRoot;
        }
        /// <summary>
        /// Reads the membership user stored in the session under UserInfo. Returns true only when
        /// its role validation reports the Authenciated value, compared as the enum's numeric
        /// string ("d" format). Needs a current HttpContext; its only caller reaches it inside a
        /// widget request.
        /// </summary>
        private bool IsUserRoleAsRoot()
        {
            CALLEDOR_MembershipUser mu = null;
            if (System.Web.HttpContext.Current.Session["UserInfo"] is CALLEDOR_MembershipUser)
            {
                mu = System.Web.HttpContext.Current.Session["UserInfo"] as CALLEDOR_MembershipUser;
            }

            if (mu != null)
            {
                WFXMLUtilty wxUtilty = new WFXMLUtilty();
                DLP_XMLRESULTTYPE xmlResult = wxUtilty.Validate_User_RoleByUserGuid(mu);
                if (xmlResult.Authorization == DLP_RoleType.Auth.Authenciated.ToString("d"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check whether the reference key may select all records without ACL.
        /// </summary>
        /// <Param name="RefKey">ReferenceKey</Param>
        private bool IsWithoutACL(string connStr, string RefKey)
        {
            // Same pattern as IsAccessRoot, using fn_IsSelectAll on the reference key: true only
            // for a "1" result, and false when the query fails.
            bool isWithoutACL = false;

            using (SqlConnection connection = new SqlConnection(connStr))
            {
                string strSql = "select dbo.fn_IsSelectAll (@RefKey)";
                SqlDataReader oleDBReader = null;

                try
                {
                    connection.Open();
                    SqlCommand cmd = connection.CreateCommand();
                    cmd.Parameters.AddWithValue("@RefKey", RefKey ?? string.Empty);
                    cmd.CommandText = strSql;
                    oleDBReader = cmd.ExecuteReader();
                    if (oleDBReader.Read() && oleDBReader[0].ToString().Equals("1"))
                    {
                        isWithoutACL = true;
                    }
                }
                catch (Exception ex)
                {
                    m_logger.DebugFormat("Open DB failed:{0}", ex.Message.ToString());
                }
                finally
                {
                    if (oleDBReader != null)
                        oleDBReader.Close();
                }
            }

            return isWithoutACL;
        }
        #endregion
        /// <summary>
        /// if the view is CommandTrackingDetail and the field is EntityID,
        /// return the additional criteria for EntityID
        /// </summary>
        /// <param name="viewID">viewid</param>
        /// <param name="name">field name</param>
        /// <returns>additional criteria</returns>
        private string AddAdditionalCriteria(string viewID, string name)
        {
            // Matches on the name passed in, and criteriaParser passes the physical field name.
            // For the CommandTrackingDetail view and the name EntityID it returns an OR that also
            // accepts an empty EntityID; otherwise it returns an empty string.
            string sAdditionalCriteria = string.Empty;
            switch (viewID)
            {
                case "CommandTrackingDetail":
                    if (name == "EntityID")
                    {
                        sAdditionalCriteria = " OR [EntityID] = ''";
                    }
                    break;
                default:
                    break;
            }
            return sAdditionalCriteria;
        }

        private string criteriaParser(
                        QueryDocWrapper doc, 
                        CriterionCollection criteria,
                        string connStr)
        {
            m_logger.Info("==> criteriaParser(). view id = " + doc.ViewID);

            string criteriaString = string.Empty;

            for (int i = 0; i < criteria.Count; i++)
            {
                // A criterion lacking an operator, match condition or field type is dumped to the
                // log and rejected with its guid and field in the message.
                if (!isValidCriterion(criteria[i]))
                {
                    dumpCriterion(criteria[i]);
                    throw new AdHocQueryException(string.Format(
                        "criteria parsing fail. guid = {0}, field = {1}.",
                        criteria[i].Guid,
                        criteria[i].FieldId));
                }

                string fieldName = m_xsdLoader.GetFieldPhysicalName(doc.ViewID, criteria[i].FieldId);
                string fieldType = m_xsdLoader.GetFieldType(doc.ViewID, criteria[i].FieldId);
                //Distinguish list view from summary view
                if (doc.ViewID.Equals("EntityPatternUpdate") &&
                    criteria[i].FieldId.Equals("EntityPatternUpdate_PatternStatus") &&
                    criteria[i].OperatorID.Equals("OP_EQUAL"))//default is 4, summry view is filter is >=2
                {
                    // Equality on the pattern status field with a first value of 2 or more is
                    // switched to >=. For example, a value of 3 sets OperatorID to OP_GREAT_EQUAL
                    // on the criterion object itself. Values here are read without wildcard
                    // quoting, and Convert.ToInt32 throws on non-numeric text.
                    string[] valueArray1;
                    if (criteria[i].FieldType == FieldType.Collection.ToString())
                    {
                        valueArray1 = criteria[i].GetValues();
                    }
                    else
                    {
                        valueArray1 = this.getValueStrings(doc.ViewID, criteria[i], connStr, false);
                    }
                    if (Convert.ToInt32(valueArray1[0]) >= 2)
                    {
                        criteria[i].OperatorID = "OP_GREAT_EQUAL";//chage operator from = to >=
                    }
                }
                OperatorInfo opInfo = default(OperatorInfo);
                m_uiMetaQuery.GetOperatorInfo(
                          criteria[i].OperatorID, ref opInfo);
                string opString = opInfo.OperatorString;

                string[] valueArray;

                string con = string.Empty;

                // get value from criterion object
                if (criteria[i].FieldType == FieldType.Collection.ToString())
                {
                    // Collection criteria keep their raw values; other kinds go through
                    // getValueStrings for macro, date and wildcard handling.
                    valueArray = criteria[i].GetValues();
                }
                else
                {
                    valueArray = this.getValueStrings(doc.ViewID, criteria[i], connStr, opInfo.AutoQuote);
                }

                // check the number of value
                if (valueArray.Length < opInfo.ParameterNum)
                {
                    // Too few values for the operator is an error. Surplus values are only logged;
                    // the fixed-parameter path below reads only the first ParameterNum of them.
                    string error = "Invalid criterion: value counts is not enough, expected = " +
                    opInfo.ParameterNum + "actual = " + valueArray.Length.ToString()+ "{";
                    foreach(string s in valueArray)
                        error = error + s + ";";
                    error = error + "}";
                    m_logger.Debug(error);
                    throw new AdHocQueryException(string.Format(
                        "criteria parsing fail. guid = {0}, field = {1}.",
                        criteria[i].Guid,
                        criteria[i].FieldId));
                }
                else if (valueArray.Length > opInfo.ParameterNum)
                {
                    m_logger.Debug("Invalid criterion: value counts are more than expected");
                }


                // The first criterion keeps an empty match condition.
                if (i != 0)
                    con = criteria[i].MatchCondition;
                
                // replace @Field, @Match
                opString = opString.Replace("@FIELD", "[" + fieldName + "]");
                m_logger.DebugFormat("Before : {0}", opString);
                //multiple tenant support, add additional criteria
                string addCrit = this.AddAdditionalCriteria(doc.ViewID,fieldName);
                // Example on CommandTrackingDetail with an operator string of the form @MATCH
                // @FIELD = @1: a second criterion becomes AND( [EntityID] = @1 OR [EntityID] =
                // ''). The extra OR is grouped with this criterion only. For the first criterion,
                // con is just "(".
                if (addCrit.Length > 0)
                {
                    m_logger.DebugFormat("Additional criteria : {0}", addCrit);
                    con = con + "(";
                    opString = opString + addCrit + ")";
                }
                m_logger.DebugFormat("After : {0}", opString);
                opString = opString.Replace("@MATCH", con);
                m_logger.DebugFormat("Final : {0}", opString);
                // replace @??? with para #
                if (criteria[i].FieldType == FieldType.Collection.ToString())
                {
                    // authorization issue
                    QueryParameter queryPara = new QueryParameter();
                    // Collection criteria are access-control filters. Two string parameters are
                    // always added, the scope key and then the user guid, even when the chosen
                    // branch uses neither.
                    queryPara.ParamType = DbType.String;
                    // Outside a widget request (no HttpContext, or no AdHocQueryFromWidget flag)
                    // the scope is the document's reference key. In a widget request, a user scope
                    // other than "0" is used instead.
                    if (System.Web.HttpContext.Current == null || System.Web.HttpContext.Current.Session["AdHocQueryFromWidget"] == null)
                    {
                        queryPara.ParamValue = doc.ReferenceKey;
                    }
                    else
                    {
                        if ((string)System.Web.HttpContext.Current.Session["AdHocQueryFromWidgetUserScope"] != "0")
                        {
                            queryPara.ParamValue = System.Web.HttpContext.Current.Session["AdHocQueryFromWidgetUserScope"];
                        }
                        else
                        {
                            queryPara.ParamValue = doc.ReferenceKey;
                        }
                    }
                    queryPara = m_queryCommand.Params.Add(queryPara);

                    QueryParameter queryPara2 = new QueryParameter();
                    queryPara2.ParamType = DbType.String;
                    queryPara2.ParamValue = doc.UserGuid;
                    queryPara2 = m_queryCommand.Params.Add(queryPara2);

                    string subQuery = string.Empty;
                    if (System.Web.HttpContext.Current == null || System.Web.HttpContext.Current.Session["AdHocQueryFromWidget"] == null)
                    {
                        // Non-widget request: a reference key allowed to select all records skips
                        // the filter. Otherwise rows are limited to nodes from
                        // fn_ACL_GetAccessibleNodes for the reference key and user guid.
                        if (IsWithoutACL(connStr, doc.ReferenceKey))
                        {
                            if (criteriaString.Length > 0)
                            {
                                // The replacement text carries no @MATCH marker, so AND is written
                                // by hand, and only when earlier criterion text exists.
                                opString = "AND 1=1@1...";
                            }
                            else
                            {
                                opString = "1=1@1...";
                            }
                        }
                        else
                        {
                            subQuery = string.Format(
                                "Select Guid From fn_ACL_GetAccessibleNodes({0}, {1})",//chage the SP to new version
                                queryPara.ParamName,
                                queryPara2.ParamName);
                        }
                    }
                    else
                    {
                        // Widget request with a specific scope: rows are limited to accessible
                        // nodes for that scope and the user.
                        if ((string)System.Web.HttpContext.Current.Session["AdHocQueryFromWidgetUserScope"] != "0")
                        {
                            subQuery = string.Format(
                                "Select Guid From fn_ACL_GetAccessibleNodes({0}, {1})",
                                queryPara.ParamName,
                                queryPara2.ParamName);
                        }
                        else
                        {
                            // Widget request with scope "0": users with root access in the
                            // database, or a root role, are not filtered. Everyone else sees only
                            // resources linked to their account guid.
                            if (this.IsAccessRoot(connStr, doc.UserGuid) || this.IsUserRoleAsRoot())
                            {
                                if (criteriaString.Length > 0)
                                {
                                    opString = "AND 1=1@1...";
                                }
                                else
                                {
                                    opString = "1=1@1...";
                                }
                            }
                            else
                            {
                                subQuery = string.Format(
                                "SELECT tb_AccountResourceRelation.ResourceGuid as Guid FROM tb_AccountResourceRelation WITH (NOLOCK) WHERE tb_AccountResourceRelation.AccountGuid={0}",
                                queryPara2.ParamName);
                            }
                        }
                    }

                    // subQuery is still empty on the always-true paths.
                    opString = opInfo.GetReplacedVariableOpString(
                                  opString,
                                  subQuery);
                }
                else if (criteria[i].OperatorID == OperatorID.OP_IP_RANGE.ToString())
                {
                    // IPv4 range: the two values become a subquery of EntityIDs from
                    // tb_EntityIPAddress. It compares the four octet columns in order, so an
                    // address matches when it is at or above the first value and at or below the
                    // second. The octets are written into the text as numbers, not as parameters.
                    string paramValue = "";
                    System.Net.IPAddress ip0;
                    System.Net.IPAddress ip1;
                    // valueArray has at least ParameterNum entries (checked above), so indexes 0
                    // and 1 exist whenever ParameterNum is 2 or more.
                    if (opInfo.ParameterNum >= 2 && System.Net.IPAddress.TryParse(valueArray[0], out ip0) && System.Net.IPAddress.TryParse(valueArray[1], out ip1))
                    {
                        if (ip0.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip1.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            byte[] bytes0 = ip0.GetAddressBytes();
                            byte[] bytes1 = ip1.GetAddressBytes();
                            paramValue = string.Format("SELECT DISTINCT EntityID FROM tb_EntityIPAddress WITH (NOLOCK) WHERE (FirstOctet>{0} OR (FirstOctet={0} AND SecondOctet>{1}) OR (FirstOctet={0} AND SecondOctet={1} AND ThirdOctet>{2}) OR (FirstOctet={0} AND SecondOctet={1} AND ThirdOctet={2} AND FourthOctet>={3})) AND (FirstOctet<{4} OR (FirstOctet={4} AND SecondOctet<{5}) OR (FirstOctet={4} AND SecondOctet={5} AND ThirdOctet<{6}) OR (FirstOctet={4} AND SecondOctet={5} AND ThirdOctet={6} AND FourthOctet<={7}))", bytes0[0], bytes0[1], bytes0[2], bytes0[3],
                                                                                                                                                                        bytes1[0], bytes1[1], bytes1[2], bytes1[3]);
                        }
                    }
                    // If either value is not an IPv4 address, paramValue stays empty and @1
                    // becomes an empty pair of parentheses.
                    opString = opString.Replace("@1", "(" + paramValue + ")");
                }
                else if (opInfo.VaraibleParam)
                {
                    // Variable-arity operators take every value: each becomes a parameter, and the
                    // names are joined with the operator's delimiter.
                    string paramValue = composeVariableOperandString(valueArray, opInfo, fieldType);
                    opString = opInfo.GetReplacedVariableOpString(opString, paramValue);
                }
                else
                {
                    // Fixed-arity operators use markers @1 to @N. Each marker is replaced by a new
                    // parameter holding the value at the same position, cast first when the
                    // operator defines a cast. With two values, the first replaces @1 and the
                    // second @2.
                    for (int j = 1; j <= opInfo.ParameterNum; j++)
                    {
                        string markId = "@" + j.ToString();
                        string valueString = valueArray[j - 1];

                        if (opInfo.CastValueString != null && opInfo.CastValueString != string.Empty)
                        {
                            valueString = opInfo.GetCastValue(valueString);
                        }

                        QueryParameter queryPara = new QueryParameter();
                        // The DbType follows the field's schema type, so a dateTime value already
                        // rewritten by getValueStrings is sent as DateTime.
                        queryPara.ParamType = convertXsdTypeToDbType(fieldType);
                        queryPara.ParamValue = valueString;
                        queryPara = m_queryCommand.Params.Add(queryPara);

                        opString = opString.Replace(markId, queryPara.ParamName);
                    }//for
                }

                // Pieces are joined with a single space; the AND or OR between them comes from
                // each operator string's @MATCH.
                criteriaString += string.Format(" {0}", opString);
                m_logger.DebugFormat("criteriaString[{0}] = {1}", i, criteriaString);
            }//for

            m_logger.Info("<== criteriaParser().");
            return criteriaString;
        }//criteriaParser()

        /// <summary>
        /// The criterion's values for the SQL parameters: "%...%" macros resolved through the field's
        /// value set, dates written as yyyy-MM-ddTHH:mm:ss, and with autoQuote the LIKE wildcards quoted
        /// so that the text matches as it is.
        /// </summary>
        private string[] getValueStrings(string viewId, Criterion crit, string connStr, bool autoQuote)
        {
            string[] values = crit.GetValues();
            string fieldType = m_xsdLoader.GetFieldType(viewId, crit.FieldId);
            string valueSetId = m_uiMetaQuery.GetValueSetIdByFieldId(crit.FieldId);
            System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("en-US", true);

            // Values are rewritten in the array that GetValues returned, and that same array is
            // returned.
            for (int i = 0; i < values.Length; i++)
            {
                // Macros are resolved only when the field has a value set; otherwise a value
                // containing % is kept for the wildcard step.
                if (values[i].Contains("%") && valueSetId != string.Empty)
                {
                    values[i] = m_uiMetaQuery.GetDynamicValue(valueSetId, values[i], connStr);
                }
                if (fieldType == "xs:dateTime")
                {
                    // A date field is reformatted and never wildcard-quoted, because the else
                    // branch is then skipped.
                    values[i] = DateTime.Parse(values[i], enUS, System.Globalization.DateTimeStyles.NoCurrentDateDefault)
                        .ToString("yyyy-MM-ddTHH:mm:ss", enUS);
                }
                else if (autoQuote)
                {
                    // Order matters: [ is escaped first so the brackets added for % and _ are not
                    // escaped again. Example: 50%_x[1] becomes 50[%][_]x[[]1].
                    values[i] = values[i].Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
                }
            }
            return values;
        }

        /// <summary>
        /// Adds one parameter per value and returns their names in value order, joined by the
        /// operator's delimiter. An empty array gives an empty string and adds nothing.
        /// </summary>
        private string composeVariableOperandString(string[] valueArray, OperatorInfo opInfo, string xsdType)
        {
            string output = string.Empty;
            for(int i=0; i< valueArray.Length; i++)
            {
                string valueString = valueArray[i];

                if (opInfo.CastValueString != null && opInfo.CastValueString != string.Empty)
                {
                    valueString = opInfo.GetCastValue(valueString);
                }

                QueryParameter queryPara = new QueryParameter();
                queryPara.ParamType = convertXsdTypeToDbType(xsdType);
                queryPara.ParamValue = valueString;
                queryPara = m_queryCommand.Params.Add(queryPara);

                if (i != 0)
                    output += opInfo.GetDilemeterOfVariableOperand();
                output += queryPara.ParamName;
            }
            return output;
        }

        /// <summary>
        /// Parses each brace group separately and wraps it in parentheses. Each group's first
        /// criterion carries no match word, so every opening parenthesis is followed directly by a
        /// condition. Example: two groups give " ( x)" followed by the second group's Match text
        /// and " ( y)".
        /// </summary>
        private string criteriaParserWithBrace(QueryDocWrapper doc, string connStr)
        {
            string criteriaString = string.Empty;

            for (int i = 0; i < doc.BraceList.Count; i++)
            {
                string bracketed =
                    this.criteriaParser(doc, doc.BraceList[i].CriteriaList, connStr);

                string andor = string.Empty;
                if (i != 0)
                    andor = doc.BraceList[i].Match.ToString();

                criteriaString = (criteriaString + andor + " (" + bracketed + ")");
            }

            return criteriaString;
        }

        /// <summary>
        /// Maps each comma-separated logical field to its bracketed physical name, falling back to
        /// the text as given when the schema returns an empty name. The results are joined with ",
        /// ", which getGroupBySelectCountQueryString later splits on commas.
        /// </summary>
        private string GroupByClauseParser(string viewID, string groupByString)
        {
            string sOutput = string.Empty;
            string[] arrayGroupByField = groupByString.Split(',');
            for (int i = 0; i < arrayGroupByField.Length; ++i)
            {
                string groupByField = arrayGroupByField[i].Trim();
                string groupByField_domNode = m_xsdLoader.GetFieldPhysicalName(viewID,
                                                                      groupByField);
                if (groupByField_domNode == string.Empty)
                {
                    groupByField_domNode = groupByField;
                }

                sOutput = sOutput + "[" + groupByField_domNode + "]";

                if (i != arrayGroupByField.Length - 1)
                    sOutput += ", ";
            }

            return sOutput;
        }

        /// <summary>
        /// Each comma-separated item must be a field and a direction separated by a space; for
        /// example, Name DESC becomes [physName] DESC. An item with no space makes Substring throw,
        /// and a direction other than ASC or DESC (any case) raises an AdHocQueryException.
        /// </summary>
        private string OrderByClauseParser(string viewID, string orderByString)
        {
            string sOutput = string.Empty;

            string[] arrayOrderByField = orderByString.Split(',');

            for (int i = 0; i < arrayOrderByField.Length; ++i)
            {
                // remove leading and tailing blank, because string is ","-seperated.
                arrayOrderByField[i] = arrayOrderByField[i].Trim();

                string orderbyField = arrayOrderByField[i].Substring(0, arrayOrderByField[i].IndexOf(' '));
                orderbyField = orderbyField.Trim();

                // Everything after the first space counts as the direction, so extra words after
                // it also fail the ASC/DESC check.
                string orderbyFeildDirection = arrayOrderByField[i].Substring(arrayOrderByField[i].IndexOf(' '));
                orderbyFeildDirection = orderbyFeildDirection.Trim();
                if (!orderbyFeildDirection.Equals("ASC", StringComparison.OrdinalIgnoreCase) &&
                    !orderbyFeildDirection.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                {
                    string error = string.Format("Order by direction is not valid. field = {0}", orderbyField);
                    m_logger.Error(error);
                    throw new AdHocQueryException(error);
                }

                string orderbyField_domNode = m_xsdLoader.GetFieldPhysicalName(viewID,orderbyField);
                if (orderbyField_domNode == string.Empty)
                {
                    orderbyField_domNode = orderbyField;
                }

                sOutput = sOutput + "[" + orderbyField_domNode + "] " + orderbyFeildDirection;

                if (i != arrayOrderByField.Length - 1)
                    sOutput += ", ";
            }

            return sOutput;
        }

        /// <summary>
        /// Valid only when operator ID, match condition and field type are all set and non-empty;
        /// the field ID is not checked here.
        /// </summary>
        private bool isValidCriterion(Criterion crit)
        {
            bool isValid = true;
            if (crit.OperatorID == string.Empty || crit.OperatorID == null)
                isValid = false;
            if (crit.MatchCondition == string.Empty || crit.MatchCondition == null)
                isValid = false;
            if (crit.FieldType == string.Empty || crit.FieldType == null)
                isValid = false;

            return isValid;
        }

        /// <summary>
        /// Maps the schema's xs: type names to DbType; any unlisted name falls back to String.
        /// </summary>
        private DbType convertXsdTypeToDbType(string paraType)
        {
            DbType type;
            switch(paraType)
            {
                case "xs:string":
                    type = DbType.String;
                    break;
                case "xs:dateTime":
                    type = DbType.DateTime;
                    break;
                case "xs:integer":
                    type = DbType.Int32;
                    break;
                case "xs:decimal":
                    type = DbType.Decimal;
                    break;
                default:
                    type = DbType.String;
                    break;
            }//switch(xsdType)
            return type;
        }

        /// <summary>
        /// Logs every field of a rejected criterion at debug level, values joined with semicolons,
        /// before criteriaParser throws.
        /// </summary>
        private void dumpCriterion(Criterion crit)
        {
            m_logger.Debug("==> dumpCriterion().");
            m_logger.Debug("guid = " + crit.Guid);
            m_logger.Debug("field id = " + crit.FieldId);
            m_logger.Debug("operator id = " + crit.OperatorID);
            string value = string.Empty;
            foreach (string v in crit.GetValues())
            {
                value = value + v + ";";
            }
            m_logger.Debug("value = " + value);
            m_logger.Debug("field type = " + crit.FieldType);
            m_logger.Debug("criterion type = " + crit.CriterionType);
            m_logger.Debug("macth = " + crit.MatchCondition);
            m_logger.Debug("<== dumpCriterion().");
        }
    }//class TSQLQueryCommandCreator
}//namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
