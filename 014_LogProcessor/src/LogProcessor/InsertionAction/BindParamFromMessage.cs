/*
 * Binds one stored procedure parameter to an element of an incoming message, chosen by numeric id.
 * BindParameter finds the element at the configured path, converts it according to the parameter's
 * SqlDbType and stores the result as the parameter's value. Only the paths '' and '/' are
 * accepted: '' searches the message's own elements, and '/' searches the elements under its root.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    class BindParamFromMessage : IParameterBinding
    {
        private readonly String m_paramName;
        private readonly int m_slfId;
        private readonly string m_path;

        /// <summary>
        /// This overload skips the null checks and always uses the empty path.
        /// </summary>
        public BindParamFromMessage(int slfId, String paramName)
        {
            this.m_slfId = slfId;
            this.m_paramName = paramName;
            m_path = String.Empty;
        }

        public BindParamFromMessage(int slfId, string paramName, string path)
        {
            if (paramName == null || path == null)
            {
                throw new ArgumentNullException();
            }
            this.m_slfId = slfId;
            this.m_paramName = paramName;
            // Unsupported paths are rejected here, so a bad configuration fails when the binding
            // is built rather than on the first message.
            if (!path.Equals("/") && !path.Equals(""))
            {
                throw new NotSupportedException("Currently path only supports '' and '/'");
            }
            m_path = path;
        }

        public string Path
        {
            get
            {
                return m_path;
            }
        }

        public void BindParameter(SqlParameter param, ICommandArgs args)
        {
            AlmeZo.CALLEDOR.MCP.MsgElement _value = null;
            if (m_path.Equals("")) _value = args.MCPMessage.Elements.GetById(m_slfId);
            else if (m_path.Equals("/")) _value = args.MCPMessage.Root.Elements.GetById(m_slfId);
            else throw new NotSupportedException("Currently path only supports '' and '/'");
            switch (param.SqlDbType)
            {
                case SqlDbType.Int:
                    param.Value = _value.GetInt32();
                    break;
                case SqlDbType.DateTime:
                    // A dash-separated date is tried first, and a slash-separated one only after a
                    // FormatException; if both fail, the second FormatException propagates. The
                    // single-letter M, d, H, m and s patterns accept one or two digits, and the
                    // null provider means the current culture is used.
                    try
                    {
                        param.Value = DateTime.ParseExact(_value.GetString(), @"yyyy'-'M'-'d H':'m':'s", null);
                    }
                    catch (FormatException)
                    {
                        param.Value = DateTime.ParseExact(_value.GetString(), @"yyyy'/'M'/'d H':'m':'s", null);
                    }
                    break;
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                    param.Value = _value.GetString();
                    break;
                case SqlDbType.SmallInt:
                    param.Value = _value.GetInt32();
                    break;
                case SqlDbType.TinyInt:
                    param.Value = _value.GetInt32();
                    break;
                case SqlDbType.Bit:
                    // Any nonzero integer becomes true and zero becomes false.
                    int val = _value.GetInt32();
                    param.Value = (val == 0) ? false : true;
                    break;
                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                    param.Value = _value.GetBytes();
                    break;
                case SqlDbType.BigInt:
                    param.Value = _value.GetInt64();
                    break;
                // Types with no case here, such as Float, Decimal or UniqueIdentifier, throw
                // NotImplementedException.
                default:
                    throw new NotImplementedException();
            }
        }

        public string ParameterName
        {
            get { return m_paramName; }
        }
    }
}
