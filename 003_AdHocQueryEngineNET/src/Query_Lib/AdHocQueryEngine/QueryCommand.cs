/*
 * Holds the pieces of an ad hoc query: command text, optional count-query texts, a connection
 * string, a provider name and an ordered list of typed parameters. QueryParameterList names each
 * parameter as it is added, so a parameter's name is fixed by the list's size at the moment of
 * insertion. QueryCommand only stores these values; it opens no connection and runs nothing
 * itself.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Collections;

    /// <summary>
    /// Parameter for SqlCommand class
    /// </summary>
    public class QueryParameter
    {
        /// <summary>
        /// Internal so that QueryParameterList.Add can assign it; it stays null for a parameter
        /// never added through that method.
        /// </summary>
        internal string m_paramName = null;
        /// <summary>
        /// Param name
        /// </summary>
        /// 
        public string ParamName
        {
            get
            {
                return m_paramName;
            }
        }
        /// <summary>
        /// Param type
        /// </summary>
        /// 
        private System.Data.DbType m_paramType;
        public System.Data.DbType ParamType
        {
            get
            {
                return m_paramType;
            }
            set
            {
                m_paramType = value;
            }
        }
        /// <summary>
        /// Param value
        /// </summary>
        private object m_paramValue;
        public object ParamValue
        {
            get
            {
                return m_paramValue;
            }
            set
            {
                m_paramValue = value;
            }
        }
    }

    /// <summary>
    /// parameter list owner by QueryCommand
    /// </summary>
    public class QueryParameterList : ArrayList
    {
        private const string DELIMITER_PARAM_PREFIX = "@QueryParam";
        public QueryParameter Add(QueryParameter obj)
        {
            // Set param name.
            obj.m_paramName = DELIMITER_PARAM_PREFIX + base.Count.ToString();
            base.Add(obj);
            return obj;
        }
        /// <summary>
        /// Get parameter object by index
        /// </summary>
        public new QueryParameter this[int index]
        {
            get
            {
                // Casts each stored element, so an element that is not a QueryParameter raises an
                // InvalidCastException here.
                return (QueryParameter)base[index];
            }
        }
    }

    /// <summary>
    /// Query to be executed
    /// </summary>
    public class QueryCommand
    {
        private QueryParameterList m_params;

        /// <summary>
        /// Starts with empty strings for text, connection and provider, a null count-text array and
        /// an empty parameter list.
        /// </summary>
        public QueryCommand()
        {
            m_commandText = "";
            m_selectCountCmdText = null;
            m_params = new QueryParameterList();
            m_connString = "";
            m_providerName = "";
        }

        public QueryParameterList Params 
        { 
            get { return m_params; }
            // Replacing the list keeps whatever names its items already carry; names are not
            // recomputed.
            set { m_params = value;}
        }
        /// <summary>
        /// Query text of this command.
        /// </summary>
        /// 
        private string m_commandText;
        public string CommandText
        {
            get
            {
                return m_commandText;
            }
            set
            {
                m_commandText = value;
            }
        }

        /// <summary>
        /// Null until set; the constructor does not create an empty array.
        /// </summary>
        private string[] m_selectCountCmdText;
        public string[] SelectCountCmdText
        {
            get { return m_selectCountCmdText; }
            set { m_selectCountCmdText = value; }
        }

        /// <summary>
        /// DB connection string
        /// </summary>
        private string m_connString;
        public string ConnString
        {
            get
            {
                return m_connString;
            }
            set
            {
                m_connString = value;
            }
        }

        private string m_providerName;
        public string ProviderName
        {
            get
            {
                return m_providerName;
            }
            set
            {
                m_providerName = value;
            }
        }
    }


    #region ENUM_DEFs
    public enum QeuryMode
    {
        Synchorized,
        Asynchronized
    }
    #endregion
}
