// Stand-in for SQL Server: turns the tokens of one T-SQL statement or expression into SQLite text.
// Plain rewrites only: dbo., INSERT/DELETE without INTO/FROM, N'..', TOP, table hints, CAST/CONVERT, date parts, string "+",
// object_id(), #temp names, inline table-valued functions, CREATE TABLE column types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public class SqlRewriter
    {
        readonly SqlEngine engine;
        readonly Frame frame;
        public readonly HashSet<string> UsedVariables;
        readonly Dictionary<string, string> substitutions; // function parameters -> caller's text
        readonly Dictionary<int, KeyValuePair<int, Func<string>>> replace = new Dictionary<int, KeyValuePair<int, Func<string>>>();
        readonly Dictionary<int, string> after = new Dictionary<int, string>();
        readonly HashSet<TSqlFragment> analysed = new HashSet<TSqlFragment>();
        IList<TSqlParserToken> tokens;

        static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "NOLOCK", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "READCOMMITTED", "READUNCOMMITTED", "REPEATABLEREAD",
          "SERIALIZABLE", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "INDEX", "NOWAIT", "FASTFIRSTROW" };
        static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "SUBSTRING", "LEFT", "RIGHT", "REPLACE", "LTRIM", "RTRIM", "UPPER", "LOWER", "REPLICATE", "SPACE", "STR", "CHAR", "NCHAR", "DATENAME" };
        static readonly string[] TextTypes = { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier", "xml" };

        public SqlRewriter(SqlEngine engine, Frame frame, HashSet<string> used = null, Dictionary<string, string> substitutions = null)
        {
            this.engine = engine;
            this.frame = frame;
            UsedVariables = used ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.substitutions = substitutions ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Rewrite(int first, int last, TSqlFragment scope, bool createTable = false)
        {
            tokens = scope.ScriptTokenStream;
            if (analysed.Add(scope)) scope.Accept(new Analyser(this));
            StringBuilder sb = new StringBuilder();
            for (int i = first; i <= last; i++)
            {
                KeyValuePair<int, Func<string>> r;
                if (replace.TryGetValue(i, out r) && r.Key <= last)
                {
                    sb.Append(' ').Append(r.Value()).Append(' ');
                    AppendAfter(sb, r.Key);
                    i = r.Key;
                    continue;
                }
                i = Emit(sb, i, last, createTable);
                AppendAfter(sb, i);
            }
            return sb.ToString();
        }

        void AppendAfter(StringBuilder sb, int i)
        {
            string text;
            if (after.TryGetValue(i, out text)) sb.Append(text);
        }

        string R(TSqlFragment f) { return Rewrite(f.FirstTokenIndex, f.LastTokenIndex, f); }

        int Next(int i)
        {
            for (i++; i < tokens.Count; i++)
            {
                TSqlTokenType t = tokens[i].TokenType;
                if (t != TSqlTokenType.WhiteSpace && t != TSqlTokenType.SingleLineComment && t != TSqlTokenType.MultilineComment) return i;
            }
            return tokens.Count - 1;
        }

        int MatchingParen(int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].TokenType == TSqlTokenType.LeftParenthesis) depth++;
                else if (tokens[i].TokenType == TSqlTokenType.RightParenthesis && --depth == 0) return i;
            }
            return tokens.Count - 1;
        }

        string Upper(int i) { return tokens[i].Text.ToUpperInvariant(); }

        /// <summary>Emits token i (and what it takes with it); gives the last token used.</summary>
        int Emit(StringBuilder sb, int i, int last, bool createTable)
        {
            TSqlParserToken t = tokens[i];
            switch (t.TokenType)
            {
                case TSqlTokenType.WhiteSpace:
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                    sb.Append(' ');
                    return i;
                case TSqlTokenType.UnicodeStringLiteral:
                    sb.Append(t.Text.Substring(1));
                    return i;
                case TSqlTokenType.Variable:
                    sb.Append(Variable(t.Text));
                    return i;
            }
            string up = t.Text.ToUpperInvariant();
            int next = Next(i);
            bool nextIsDot = next <= last && tokens[next].TokenType == TSqlTokenType.Dot;
            if ((up == "DBO" || up == "[DBO]") && nextIsDot) return next;
            if (t.TokenType == TSqlTokenType.Identifier || t.TokenType == TSqlTokenType.QuotedIdentifier)
            {
                if (nextIsDot && Next(next) <= last && tokens[Next(next)].TokenType == TSqlTokenType.Dot) return Next(next); // db..table
                if (up == "SYS" && nextIsDot) { sb.Append("sysobjects"); return Next(next); }
                if (t.Text.StartsWith("#")) { sb.Append('[').Append(t.Text).Append(']'); return i; }
                if (next <= last && tokens[next].TokenType == TSqlTokenType.LeftParenthesis)
                {
                    switch (up)
                    {
                        case "ISNULL": sb.Append("IFNULL"); return i;
                        // SQLite's LENGTH counts characters including trailing spaces. SQL
                        // Server's LEN drops trailing spaces, and DATALENGTH counts bytes, two per
                        // character for nchar and nvarchar.
                        case "LEN": case "DATALENGTH": sb.Append("LENGTH"); return i;
                        case "SCOPE_IDENTITY": sb.Append("last_insert_rowid"); return i;
                    }
                }
                if (up == "CURRENT_TIMESTAMP") { sb.Append("getdate()"); return i; }
            }
            // Table hints are removed, so the locking and index choices they ask of SQL Server
            // have no effect.
            if (up == "WITH" && next <= last && tokens[next].TokenType == TSqlTokenType.LeftParenthesis
                && (createTable || Hints.Contains(tokens[Next(next)].Text)))
                return MatchingParen(next);
            if (t.TokenType == TSqlTokenType.LeftParenthesis && Hints.Contains(tokens[next].Text) && tokens[Next(next)].TokenType == TSqlTokenType.RightParenthesis)
                return Next(next);
            if (up == "INSERT" && next <= last && Upper(next) != "INTO") { sb.Append("INSERT INTO"); return i; }
            if (up == "DELETE" && next <= last && Upper(next) != "FROM" && tokens[next].TokenType != TSqlTokenType.Dot) { sb.Append("DELETE FROM"); return i; }
            if (up == "CLUSTERED" || up == "NONCLUSTERED") return i;
            if ((up == "ON" || up == "TEXTIMAGE_ON") && next <= last && Upper(next).Trim('[', ']', '"') == "PRIMARY") return next;
            // Unlike SQL Server's TRUNCATE TABLE, the DELETE FROM it becomes fires delete
            // triggers. It also leaves an AUTOINCREMENT counter in sqlite_sequence as it was, so
            // new identities continue past the old highest value.
            if (up == "TRUNCATE" && next <= last && Upper(next) == "TABLE") { sb.Append("DELETE FROM"); return next; }
            sb.Append(t.Text);
            return i;
        }

        string Variable(string name)
        {
            string up = name.ToUpperInvariant();
            switch (up)
            {
                case "@@ROWCOUNT": return engine.RowCount.ToString();
                case "@@IDENTITY": return "last_insert_rowid()";
                // @@ERROR is always 0 here, whatever the previous statement did, where SQL Server
                // gives that statement's error number.
                case "@@ERROR": return "0";
                case "@@TRANCOUNT": return engine.TranCount.ToString();
                // A fixed session id, where SQL Server gives each connection its own.
                case "@@SPID": return "51";
                case "@@SERVERNAME": return "'CALLEDOR'";
                case "@@VERSION": return "'Microsoft SQL Server (CALLEDOR stand-in over SQLite)'";
            }
            string text;
            if (substitutions.TryGetValue(name, out text)) return text;
            Variable v;
            if (frame.Vars.TryGetValue(name, out v) && v.TableName != null) return "[" + v.TableName + "]";
            UsedVariables.Add(name);
            return name;
        }

        bool IsText(string type)
        {
            if (type == null) return false;
            type = type.Trim().ToLowerInvariant();
            return TextTypes.Any(t => type == t || type.StartsWith(t + "(") || type.StartsWith(t + " "));
        }

        bool IsStringy(ScalarExpression e)
        {
            if (e is StringLiteral) return true;
            if (e is ParenthesisExpression) return IsStringy(((ParenthesisExpression)e).Expression);
            if (e is VariableReference)
            {
                Variable v;
                return frame.Vars.TryGetValue(((VariableReference)e).Name, out v) && (IsText(v.Type) || v.Value is string);
            }
            if (e is CastCall) return IsText(SqlEngine.Text(((CastCall)e).DataType));
            if (e is ConvertCall) return IsText(SqlEngine.Text(((ConvertCall)e).DataType));
            if (e is FunctionCall) return StringFunctions.Contains(((FunctionCall)e).FunctionName.Value);
            if (e is BinaryExpression)
            {
                BinaryExpression b = (BinaryExpression)e;
                return b.BinaryExpressionType == BinaryExpressionType.Add && (IsStringy(b.FirstExpression) || IsStringy(b.SecondExpression));
            }
            return false;
        }

        static string LiteralName(ScalarExpression e)
        {
            string s = e is StringLiteral ? ((StringLiteral)e).Value : "";
            return s.Split('.').Last().Trim('[', ']');
        }

        /// <summary>Finds what needs more than one token to rewrite.</summary>
        class Analyser : TSqlFragmentVisitor
        {
            readonly SqlRewriter rw;
            public Analyser(SqlRewriter rw) { this.rw = rw; }

            void Replace(int first, int last, Func<string> text) { rw.replace[first] = new KeyValuePair<int, Func<string>>(last, text); }

            public override void Visit(CastCall node)
            {
                Replace(node.FirstTokenIndex, node.LastTokenIndex,
                    () => "__convert('" + SqlEngine.Text(node.DataType) + "', " + rw.R(node.Parameter) + ")");
            }

            public override void Visit(ConvertCall node)
            {
                Replace(node.FirstTokenIndex, node.LastTokenIndex,
                    () => "__convert('" + SqlEngine.Text(node.DataType) + "', " + rw.R(node.Parameter) + (node.Style != null ? ", " + rw.R(node.Style) : "") + ")");
            }

            public override void Visit(QuerySpecification node)
            {
                if (node.TopRowFilter == null) return;
                TopRowFilter top = node.TopRowFilter;
                // With PERCENT the TOP clause is removed and no LIMIT is added, so every row is
                // returned rather than the requested share.
                Replace(top.FirstTokenIndex, top.LastTokenIndex, () => "");
                if (!top.Percent)
                {
                    string existing;
                    rw.after.TryGetValue(node.LastTokenIndex, out existing);
                    rw.after[node.LastTokenIndex] = existing + " LIMIT (" + rw.R(top.Expression) + ")";
                }
            }

            public override void Visit(QueryExpression node)
            {
                if (node.OffsetClause == null) return;
                OffsetClause o = node.OffsetClause;
                Replace(o.FirstTokenIndex, o.LastTokenIndex, () => "LIMIT (" + rw.R(o.FetchExpression) + ") OFFSET (" + rw.R(o.OffsetExpression) + ")");
            }

            public override void Visit(FunctionCall node)
            {
                string name = node.FunctionName.Value.ToUpperInvariant();
                if ((name == "DATEADD" || name == "DATEDIFF" || name == "DATEPART" || name == "DATENAME") && node.Parameters.Count > 0)
                {
                    ScalarExpression part = node.Parameters[0];
                    Replace(part.FirstTokenIndex, part.LastTokenIndex, () => "'" + SqlEngine.Text(part).Trim() + "'");
                }
                else if (name == "OBJECT_ID" && node.Parameters.Count > 0)
                {
                    string type = node.Parameters.Count > 1 ? LiteralName(node.Parameters[1]).Trim().ToUpperInvariant() : null;
                    Replace(node.FirstTokenIndex, node.LastTokenIndex, () => "(SELECT id FROM sysobjects WHERE name = '" + LiteralName(node.Parameters[0]).Replace("'", "''")
                        + "' COLLATE NOCASE" + (type != null ? " AND xtype = '" + type + "'" : "") + ")");
                }
                else if (name == "IDENT_CURRENT" && node.Parameters.Count > 0)
                    Replace(node.FirstTokenIndex, node.LastTokenIndex, () => "(SELECT seq FROM sqlite_sequence WHERE name = '" + LiteralName(node.Parameters[0]) + "' COLLATE NOCASE)");
                else if (node.CallTarget != null || name.StartsWith("FN_"))
                    ScalarFunction(node);
            }

            /// <summary>A scalar function of the database whose body is one RETURN: its expression, inlined with the arguments.</summary>
            void ScalarFunction(FunctionCall node)
            {
                // Inlining is limited to calls with a schema or an FN_ name whose body has a
                // RETURN expression, and only the first such RETURN is used. Other statements in
                // the body, such as assignments or IF, are not run, unlike in SQL Server.
                string body = rw.engine.FunctionBody(node.FunctionName.Value);
                if (body == null) return;
                CreateFunctionStatement fn = (CreateFunctionStatement)SqlEngine.Parse(body).Batches[0].Statements[0];
                ReturnStatement ret = fn.StatementList == null ? null : fn.StatementList.Statements.OfType<ReturnStatement>()
                    .Concat(fn.StatementList.Statements.OfType<BeginEndBlockStatement>().SelectMany(b => b.StatementList.Statements.OfType<ReturnStatement>())).FirstOrDefault();
                if (!(fn.ReturnType is ScalarFunctionReturnType) || ret == null || ret.Expression == null) return;
                Replace(node.FirstTokenIndex, node.LastTokenIndex, () =>
                {
                    Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // A missing argument becomes NULL here, where SQL Server rejects a scalar call
                    // with too few arguments.
                    for (int i = 0; i < fn.Parameters.Count; i++)
                        args[fn.Parameters[i].VariableName.Value] = i < node.Parameters.Count ? "(" + rw.R(node.Parameters[i]) + ")" : "NULL";
                    SqlRewriter inner = new SqlRewriter(rw.engine, rw.frame, rw.UsedVariables, args);
                    return "(" + inner.Rewrite(ret.Expression.FirstTokenIndex, ret.Expression.LastTokenIndex, ret.Expression) + ")";
                });
            }

            public override void Visit(BinaryExpression node)
            {
                if (node.BinaryExpressionType != BinaryExpressionType.Add || !(rw.IsStringy(node.FirstExpression) || rw.IsStringy(node.SecondExpression))) return;
                for (int i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
                    if (rw.tokens[i].TokenType == TSqlTokenType.Plus) Replace(i, i, () => "||");
            }

            public override void Visit(SchemaObjectFunctionTableReference node)
            {
                string body = rw.engine.FunctionBody(node.SchemaObject.BaseIdentifier.Value);
                if (body == null) return;
                CreateFunctionStatement fn = (CreateFunctionStatement)SqlEngine.Parse(body).Batches[0].Statements[0];
                SelectFunctionReturnType returns = fn.ReturnType as SelectFunctionReturnType;
                if (returns == null) return;
                int open = rw.Next(node.SchemaObject.LastTokenIndex);
                Replace(node.FirstTokenIndex, rw.MatchingParen(open), () =>
                {
                    Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < fn.Parameters.Count; i++)
                        args[fn.Parameters[i].VariableName.Value] = i < node.Parameters.Count && !(node.Parameters[i] is DefaultLiteral) ? "(" + rw.R(node.Parameters[i]) + ")"
                            : fn.Parameters[i].Value != null ? SqlEngine.Text(fn.Parameters[i].Value) : "NULL";
                    SqlRewriter inner = new SqlRewriter(rw.engine, rw.frame, rw.UsedVariables, args);
                    SelectStatement select = returns.SelectStatement;
                    return "(" + inner.Rewrite(select.FirstTokenIndex, select.LastTokenIndex, select) + ")";
                });
            }

            public override void Visit(CreateTableStatement node)
            {
                ColumnDefinition identity = node.Definition.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
                foreach (ColumnDefinition c in node.Definition.ColumnDefinitions)
                {
                    if (c.DataType == null) continue;
                    if (c == identity)
                    {
                        // IDENTITY(seed, step) becomes INTEGER PRIMARY KEY AUTOINCREMENT, so seed
                        // and step are dropped: values start at 1 and rise by 1, not as SQL Server
                        // would number them.
                        Replace(c.DataType.FirstTokenIndex, c.DataType.LastTokenIndex, () => "INTEGER PRIMARY KEY AUTOINCREMENT");
                        Replace(c.IdentityOptions.FirstTokenIndex, c.IdentityOptions.LastTokenIndex, () => "");
                    }
                    else if (rw.IsText(SqlEngine.Text(c.DataType)))
                    {
                        string type = SqlEngine.Text(c.DataType);
                        Replace(c.DataType.FirstTokenIndex, c.DataType.LastTokenIndex,
                            () => System.Text.RegularExpressions.Regex.Replace(type, @"\(\s*max\s*\)", "(-1)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + " COLLATE NOCASE");
                        int collate = c.Collation != null ? c.Collation.FirstTokenIndex : -1;
                        while (collate > 0 && rw.Upper(collate) != "COLLATE") collate--;
                        if (collate > 0) Replace(collate, c.Collation.LastTokenIndex, () => "");
                    }
                    else if (c.DataType is SqlDataTypeReference && ((SqlDataTypeReference)c.DataType).Parameters.Any(p => p is MaxLiteral))
                    {
                        string type = SqlEngine.Text(c.DataType);
                        Replace(c.DataType.FirstTokenIndex, c.DataType.LastTokenIndex,
                            () => System.Text.RegularExpressions.Regex.Replace(type, @"\(\s*max\s*\)", "(-1)", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    }
                    else if (System.Text.RegularExpressions.Regex.IsMatch(SqlEngine.Text(c.DataType).Trim(), @"^\[?(small)?date(time2?)?\]?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        rw.after[c.DataType.LastTokenIndex] = " CHECK (__isdate([" + c.ColumnIdentifier.Value + "]))"; // SQL Server stores dates only
                    foreach (ConstraintDefinition k in c.Constraints)
                        PrimaryKey(k, c == identity);
                    if (c.DefaultConstraint != null && !(c.DefaultConstraint.Expression is ParenthesisExpression || c.DefaultConstraint.Expression is Literal))
                    {
                        ScalarExpression e = c.DefaultConstraint.Expression;
                        Replace(e.FirstTokenIndex, e.LastTokenIndex, () => "(" + rw.R(e) + ")");
                    }
                }
                foreach (ConstraintDefinition k in node.Definition.TableConstraints)
                    PrimaryKey(k, identity != null);
            }

            /// <summary>SQLite's AUTOINCREMENT column is the key: any other primary key becomes UNIQUE.</summary>
            void PrimaryKey(ConstraintDefinition k, bool hasIdentity)
            {
                UniqueConstraintDefinition u = k as UniqueConstraintDefinition;
                if (u == null || !u.IsPrimaryKey || !hasIdentity) return;
                for (int i = u.FirstTokenIndex; i <= u.LastTokenIndex; i++)
                {
                    if (rw.Upper(i) != "PRIMARY") continue;
                    int key = rw.Next(i);
                    bool columnLevel = u.Columns.Count == 0;
                    // In a table with an identity column, a PRIMARY KEY written on a column is
                    // removed and one written on the table becomes UNIQUE. SQL Server keeps either
                    // as the primary key.
                    Replace(i, key, () => columnLevel ? "" : "UNIQUE");
                    break;
                }
            }
        }
    }
}
