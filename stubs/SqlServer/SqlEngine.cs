// Stand-in for SQL Server: a plain T-SQL interpreter over SQLite. ScriptDom splits and parses the
// T-SQL; control flow, variables and procedures run here; each query runs on SQLite after the
// rewrites of SqlRewriter.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public SqlError(int number, byte severity, string message) : base(message) { Number = number; Class = severity; }
    }

    public class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public bool Browse;
    }

    /// <summary>What a request produced, in order: result sets and row counts.</summary>
    public class Output
    {
        public readonly List<object> Events = new List<object>(); // ResultSet or long (row count)
    }

    public class Variable
    {
        public string Type;
        public object Value;
        public string TableName; // table variables live in a temp table
    }

    public class Frame
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public int? ReturnValue;
    }

    public class SqlEngine : IDisposable
    {
        public readonly SqliteConnection Db;
        public bool NoCount, FmtOnly, Browse;
        public int TranCount;
        public long RowCount;
        public string BulkTable;       // set by INSERT BULK, used by the bulk-load message that follows
        public Output Out = new Output();

        public SqlEngine(string file)
        {
            SqlFunctions.Register();
            Db = new SqliteConnection("Data Source=" + file + ";Version=3;Journal Mode=WAL;");
            Db.Open();
            Run("PRAGMA busy_timeout = 10000");
            using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name = '__procedures'", Db))
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                    Run("CREATE TABLE __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT); CREATE TABLE __functions (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
            // Every stored function is listed as 'IF' here, whatever its kind, while SQL Server
            // lists scalar functions as 'FN' and multi-statement table functions as 'TF'. Ids come
            // from SQLite rowids offset per kind, not from SQL Server object ids.
            Run("CREATE TEMP VIEW sysobjects AS " +
                "SELECT name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type, rowid AS id FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%' " +
                "UNION ALL SELECT name, 'U', 'U', -rowid FROM temp.sqlite_master WHERE type = 'table' " +
                "UNION ALL SELECT name, 'P', 'P', 1000000 + rowid FROM __procedures " +
                "UNION ALL SELECT name, 'IF', 'IF', 2000000 + rowid FROM __functions");
        }

        public void Dispose() { Db.Dispose(); }

        void Run(string sql)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, Db)) cmd.ExecuteNonQuery();
        }

        // ---------- entry points ----------

        /// <summary>Runs a batch; its results go to Out.</summary>
        public void ExecuteBatch(string sql, Frame frame = null)
        {
            frame = frame ?? new Frame();
            foreach (TSqlBatch batch in Parse(sql).Batches)
                ExecuteList(batch.Statements, frame);
        }

        /// <summary>Runs a stored procedure (or sp_executesql) with named or positional arguments;
        /// output values come back in args; gives the return status.</summary>
        public int CallProcedure(string name, List<KeyValuePair<string, Variable>> args)
        {
            // SET options that a procedure or sp_executesql sets end with it, as in SQL Server.
            bool noCount = NoCount, fmtOnly = FmtOnly, browse = Browse;
            try { return CallModule(name.Split('.').Last().Trim('[', ']'), args); }
            finally { NoCount = noCount; FmtOnly = fmtOnly; Browse = browse; }
        }

        int CallModule(string name, List<KeyValuePair<string, Variable>> args)
        {
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Frame inner = new Frame();
                // The parameter declaration string in the second argument is never read, so values
                // keep the types they were passed with. SQL Server converts them to the types
                // declared there.
                foreach (var a in args.Skip(2)) inner.Vars[a.Key] = a.Value;
                ExecuteBatch(Convert.ToString(args[0].Value.Value), inner);
                return 0;
            }
            if (name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase)) { TableCollations(Convert.ToString(args[0].Value.Value)); return 0; }
            return RunProcedure(name, args);
        }

        public static TSqlScript Parse(string sql)
        {
            IList<ParseError> errors;
            TSqlFragment fragment = new TSql150Parser(true).Parse(new StringReader(sql), out errors);
            // Every parse error is reported as number 102 with the parser's own message, where SQL
            // Server has several syntax error numbers and texts.
            if (errors.Count > 0)
                throw new SqlError(102, 15, errors[0].Message);
            return (TSqlScript)fragment;
        }

        // ---------- statements ----------

        /// <returns>true when a RETURN ended the list</returns>
        bool ExecuteList(IList<TSqlStatement> statements, Frame f)
        {
            foreach (TSqlStatement s in statements)
                if (Execute(s, f)) return true;
            return false;
        }

        bool Execute(TSqlStatement s, Frame f)
        {
            if (s is BeginEndBlockStatement) return ExecuteList(((BeginEndBlockStatement)s).StatementList.Statements, f);
            if (s is IfStatement)
            {
                IfStatement i = (IfStatement)s;
                if (Truth(i.Predicate, f)) return Execute(i.ThenStatement, f);
                return i.ElseStatement != null && Execute(i.ElseStatement, f);
            }
            if (s is WhileStatement)
            {
                WhileStatement w = (WhileStatement)s;
                while (Truth(w.Predicate, f))
                    if (Execute(w.Statement, f)) return true;
                return false;
            }
            if (s is TryCatchStatement)
            {
                TryCatchStatement t = (TryCatchStatement)s;
                try { return ExecuteList(t.TryStatements.Statements, f); }
                catch (SqlError) { return ExecuteList(t.CatchStatements.Statements, f); }
            }
            if (s is ReturnStatement)
            {
                ReturnStatement r = (ReturnStatement)s;
                f.ReturnValue = r.Expression == null ? 0 : Convert.ToInt32(Evaluate(r.Expression, f) ?? 0);
                return true;
            }
            if (s is DeclareVariableStatement)
            {
                foreach (DeclareVariableElement d in ((DeclareVariableStatement)s).Declarations)
                {
                    string type = Text(d.DataType);
                    f.Vars[d.VariableName.Value] = new Variable { Type = type, Value = d.Value == null ? null : Values.Coerce(type, Evaluate(d.Value, f)) };
                }
                return false;
            }
            if (s is DeclareTableVariableStatement)
            {
                DeclareTableVariableBody body = ((DeclareTableVariableStatement)s).Body;
                string table = "@" + body.VariableName.Value.TrimStart('@') + "_" + Guid.NewGuid().ToString("N");
                f.Vars[body.VariableName.Value] = new Variable { Type = "table", TableName = table };
                SqlRewriter rw = new SqlRewriter(this, f);
                Run("CREATE TEMP TABLE [" + table + "] (" + rw.Rewrite(body.Definition.FirstTokenIndex, body.Definition.LastTokenIndex, body.Definition, true) + ")");
                return false;
            }
            if (s is SetVariableStatement)
            {
                SetVariableStatement v = (SetVariableStatement)s;
                Variable var = Lookup(v.Variable.Name, f);
                object value = Evaluate(v.Expression, f);
                if (v.AssignmentKind == AssignmentKind.AddEquals) value = Evaluate("(@__a + @__b)", value, var.Value);
                var.Value = Values.Coerce(var.Type, value);
                return false;
            }
            if (s is PredicateSetStatement)
            {
                PredicateSetStatement p = (PredicateSetStatement)s;
                if ((p.Options & SetOptions.NoCount) != 0) NoCount = p.IsOn;
                if ((p.Options & SetOptions.FmtOnly) != 0) FmtOnly = p.IsOn;
                if ((p.Options & SetOptions.NoBrowsetable) != 0) Browse = p.IsOn;
                return false;
            }
            // These statements have no effect here. Unlike SQL Server, PRINT sends no message, SET
            // ROWCOUNT limits no rows, and isolation levels and USE change nothing.
            if (s is SetTransactionIsolationLevelStatement || s is SetRowCountStatement || s is PrintStatement
                || s is SetCommandStatement || s is SetOnOffStatement || s is UseStatement)
                return false;
            if (s is RaiseErrorStatement)
            {
                RaiseErrorStatement r = (RaiseErrorStatement)s;
                int severity = Convert.ToInt32(Evaluate(r.SecondParameter, f));
                string message = Values.ToText(Evaluate(r.FirstParameter, f));
                // A severity of 10 or less sends nothing to the client here, where SQL Server
                // returns the message as information.
                if (severity > 10) throw new SqlError(50000, (byte)severity, message);
                return false;
            }
            if (s is BeginTransactionStatement) { BeginTransaction(); return false; }
            if (s is CommitTransactionStatement) { CommitTransaction(); return false; }
            if (s is RollbackTransactionStatement) { RollbackTransaction(); return false; }
            if (s is InsertBulkStatement) { BulkTable = ((InsertBulkStatement)s).To.BaseIdentifier.Value; return false; }
            if (s is ExecuteStatement) { ExecuteExec((ExecuteStatement)s, f); return false; }
            if (s is ProcedureStatementBody && !(s is CreateFunctionStatement))
            {
                ProcedureStatementBody p = (ProcedureStatementBody)s;
                if (s is CreateProcedureStatement && ObjectKind(p.ProcedureReference.Name.BaseIdentifier.Value) != null)
                    throw new SqlError(2714, 16, "There is already an object named '" + p.ProcedureReference.Name.BaseIdentifier.Value + "' in the database.");
                // ALTER PROCEDURE on a name that does not exist stores it as a new procedure,
                // where SQL Server fails.
                Store("__procedures", p.ProcedureReference.Name.BaseIdentifier.Value, Text(s));
                return false;
            }
            if (s is FunctionStatementBody)
            {
                FunctionStatementBody fn = (FunctionStatementBody)s;
                // An existing function of the same name is replaced silently, whereas SQL Server's
                // CREATE FUNCTION fails with error 2714. ALTER FUNCTION on a missing name creates
                // it, where SQL Server fails.
                Store("__functions", fn.Name.BaseIdentifier.Value, Text(s));
                return false;
            }
            if (s is DropProcedureStatement || s is DropFunctionStatement)
            {
                DropObjectsStatement d = (DropObjectsStatement)s;
                foreach (SchemaObjectName o in d.Objects)
                {
                    string table = s is DropProcedureStatement ? "__procedures" : "__functions";
                    using (SqliteCommand cmd = new SqliteCommand("DELETE FROM " + table + " WHERE name = @n", Db))
                    {
                        cmd.Parameters.AddWithValue("@n", o.BaseIdentifier.Value);
                        if (cmd.ExecuteNonQuery() == 0 && !d.IsIfExists)
                            throw new SqlError(3701, 11, "Cannot drop the procedure '" + o.BaseIdentifier.Value + "', because it does not exist or you do not have permission.");
                    }
                    procedures.Remove(o.BaseIdentifier.Value);
                }
                return false;
            }
            if (s is CreateTableStatement || s is CreateViewStatement || s is DropTableStatement || s is DropViewStatement
                || s is CreateIndexStatement || s is DropIndexStatement || s is TruncateTableStatement || s is AlterTableAddTableElementStatement)
            {
                // ALTER TABLE ... ADD with only constraints and no columns is skipped, so the
                // constraint is not added as it would be in SQL Server.
                if (s is AlterTableAddTableElementStatement && ((AlterTableAddTableElementStatement)s).Definition.ColumnDefinitions.Count == 0) return false;
                RunStatement(s, f, false);
                return false;
            }
            if (s is SelectStatement || s is InsertStatement || s is UpdateStatement || s is DeleteStatement)
            {
                RunStatement(s, f, true);
                return false;
            }
            throw new SqlError(40000, 16, "The SQL Server stand-in does not run " + s.GetType().Name + ".");
        }

        void Store(string table, string name, string body)
        {
            using (SqliteCommand cmd = new SqliteCommand("INSERT OR REPLACE INTO " + table + " (name, body) VALUES (@n, @b)", Db))
            {
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@b", body);
                cmd.ExecuteNonQuery();
            }
            procedures.Remove(name);
        }

        /// <summary>"P", "IF", "U", "V" or null.</summary>
        public string ObjectKind(string name)
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT xtype FROM sysobjects WHERE name = @n COLLATE NOCASE", Db))
            {
                cmd.Parameters.AddWithValue("@n", name);
                return cmd.ExecuteScalar() as string;
            }
        }

        public string FunctionBody(string name)
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT body FROM __functions WHERE name = @n", Db))
            {
                cmd.Parameters.AddWithValue("@n", name);
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>A pooled connection taken again: the session starts over.</summary>
        public void Reset()
        {
            NoCount = FmtOnly = Browse = false;
            if (TranCount > 0) RollbackTransaction();
            List<string> temp = new List<string>();
            using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM temp.sqlite_master WHERE type = 'table'", Db))
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read()) temp.Add(r.GetString(0));
            foreach (string table in temp) Run("DROP TABLE temp.[" + table + "]");
        }

        // ---------- transactions ----------

        public void BeginTransaction()
        {
            if (TranCount++ == 0) Run("BEGIN IMMEDIATE");
        }

        public void CommitTransaction()
        {
            if (TranCount == 0) throw new SqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--TranCount == 0) Run("COMMIT");
        }

        /// <summary>
        /// A savepoint name on ROLLBACK is ignored, so the whole transaction is rolled back. SQL
        /// Server rolls back only to the savepoint and keeps the nesting count.
        /// </summary>
        public void RollbackTransaction()
        {
            if (TranCount == 0) throw new SqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            Run("ROLLBACK");
        }

        // ---------- procedures ----------

        readonly Dictionary<string, ProcedureStatementBody> procedures = new Dictionary<string, ProcedureStatementBody>(StringComparer.OrdinalIgnoreCase);

        ProcedureStatementBody FindProcedure(string name)
        {
            ProcedureStatementBody p;
            if (procedures.TryGetValue(name, out p)) return p;
            string body;
            using (SqliteCommand cmd = new SqliteCommand("SELECT body FROM __procedures WHERE name = @n", Db))
            {
                cmd.Parameters.AddWithValue("@n", name);
                body = cmd.ExecuteScalar() as string;
            }
            if (body == null) throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
            p = (ProcedureStatementBody)Parse(body).Batches[0].Statements[0];
            procedures[name] = p;
            return p;
        }

        int RunProcedure(string name, List<KeyValuePair<string, Variable>> args)
        {
            ProcedureStatementBody p = FindProcedure(name);
            Frame f = new Frame();
            for (int i = 0; i < p.Parameters.Count; i++)
            {
                ProcedureParameter pp = p.Parameters[i];
                string type = Text(pp.DataType);
                int at = args.FindIndex(a => string.Equals(a.Key, pp.VariableName.Value, StringComparison.OrdinalIgnoreCase));
                if (at < 0 && i < args.Count && string.IsNullOrEmpty(args[i].Key)) at = i;
                object value;
                if (at >= 0 && !(args[at].Value.Value is DefaultMarker)) value = args[at].Value.Value;
                else if (pp.Value != null) value = Evaluate(pp.Value, f);
                else throw new SqlError(201, 16, "Procedure or function '" + name + "' expects parameter '" + pp.VariableName.Value + "', which was not supplied.");
                f.Vars[pp.VariableName.Value] = new Variable { Type = type, Value = Values.Coerce(type, value) };
            }
            ExecuteList(p.StatementList.Statements, f);
            foreach (KeyValuePair<string, Variable> a in args)
            {
                Variable v;
                // Values are copied back only for arguments passed by name. A positional OUTPUT
                // argument keeps its old value, whereas SQL Server returns it either way.
                if (a.Key != null && f.Vars.TryGetValue(a.Key, out v)) a.Value.Value = v.Value;
            }
            return f.ReturnValue ?? 0;
        }

        public class DefaultMarker { }

        void ExecuteExec(ExecuteStatement s, Frame f)
        {
            ExecuteSpecification spec = s.ExecuteSpecification;
            if (spec.ExecutableEntity is ExecutableStringList)
            {
                ExecuteBatch(string.Concat(((ExecutableStringList)spec.ExecutableEntity).Strings.Select(e => Values.ToText(Evaluate(e, f)))));
                return;
            }
            ExecutableProcedureReference proc = (ExecutableProcedureReference)spec.ExecutableEntity;
            string name = proc.ProcedureReference.ProcedureReference != null
                ? proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value
                : Convert.ToString(Lookup(proc.ProcedureReference.ProcedureVariable.Name, f).Value);
            List<KeyValuePair<string, Variable>> args = new List<KeyValuePair<string, Variable>>();
            List<KeyValuePair<VariableReference, string>> outputs = new List<KeyValuePair<VariableReference, string>>();
            foreach (ExecuteParameter p in proc.Parameters)
            {
                object value = p.ParameterValue is DefaultLiteral ? new DefaultMarker() : Evaluate(p.ParameterValue, f);
                string key = p.Variable == null ? null : p.Variable.Name;
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && key == null && args.Count < 2)
                    key = args.Count == 0 ? "@stmt" : "@params";
                args.Add(new KeyValuePair<string, Variable>(key, new Variable { Value = value }));
                if (p.IsOutput && p.ParameterValue is VariableReference)
                    outputs.Add(new KeyValuePair<VariableReference, string>((VariableReference)p.ParameterValue, key));
            }
            int status = CallProcedure(name, args);
            foreach (var o in outputs)
            {
                Variable target = Lookup(o.Key.Name, f);
                Variable source = args.First(a => a.Key == o.Value).Value;
                target.Value = Values.Coerce(target.Type, source.Value);
            }
            if (spec.Variable != null) Lookup(spec.Variable.Name, f).Value = (long)status;
        }

        /// <summary>What SqlBulkCopy asks for before it sends rows: the collation of each column.</summary>
        void TableCollations(string name)
        {
            string table = name.Split('.').Last().Trim('[', ']');
            ResultSet rs = new ResultSet();
            rs.Columns.Add(new Column { Name = "colid", Type = WireType.Int, Size = 4 });
            rs.Columns.Add(new Column { Name = "name", Type = WireType.NVarChar, Size = 128 });
            rs.Columns.Add(new Column { Name = "tds_collation", Type = WireType.VarBinary, Size = 5 });
            rs.Columns.Add(new Column { Name = "collation", Type = WireType.NVarChar, Size = 128 });
            int id = 1;
            foreach (string column in TableColumns(table).Keys)
                rs.Rows.Add(new object[] { (long)id++, column, TokenWriter.Collation, "SQL_Latin1_General_CP1_CI_AS" });
            Out.Events.Add(rs);
        }

        /// <summary>Column name to declared type, in table order.</summary>
        public Dictionary<string, string> TableColumns(string table)
        {
            Dictionary<string, string> columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA table_info([" + table + "])", Db))
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read()) columns[r.GetString(1)] = r.GetString(2);
            return columns;
        }

        HashSet<string> KeyColumns(string table)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA table_info([" + table + "])", Db))
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read()) if (Convert.ToInt64(r.GetValue(5)) > 0) keys.Add(r.GetString(1));
            return keys;
        }

        // ---------- queries ----------

        public Variable Lookup(string name, Frame f)
        {
            Variable v;
            if (!f.Vars.TryGetValue(name, out v)) throw new SqlError(137, 15, "Must declare the scalar variable \"" + name + "\".");
            return v;
        }

        bool Truth(BooleanExpression predicate, Frame f)
        {
            SqlRewriter rw = new SqlRewriter(this, f);
            // ScriptDom's range of a bare EXISTS predicate starts after the keyword.
            string exists = predicate is ExistsPredicate && !predicate.ScriptTokenStream[predicate.FirstTokenIndex].Text.Equals("EXISTS", StringComparison.OrdinalIgnoreCase) ? "EXISTS " : "";
            string sql = "SELECT CASE WHEN " + exists + rw.Rewrite(predicate.FirstTokenIndex, predicate.LastTokenIndex, predicate) + " THEN 1 ELSE 0 END";
            return Convert.ToInt64(Scalar(sql, rw, f)) == 1;
        }

        object Evaluate(ScalarExpression e, Frame f)
        {
            if (e == null) return null;
            SqlRewriter rw = new SqlRewriter(this, f);
            return Scalar("SELECT " + rw.Rewrite(e.FirstTokenIndex, e.LastTokenIndex, e), rw, f);
        }

        object Evaluate(string expression, object a, object b)
        {
            using (SqliteCommand cmd = new SqliteCommand("SELECT " + expression.Replace("+", "||"), Db))
            {
                if (!(a is string || b is string)) cmd.CommandText = "SELECT " + expression;
                cmd.Parameters.AddWithValue("@__a", Values.ToSqlite(a));
                cmd.Parameters.AddWithValue("@__b", Values.ToSqlite(b));
                return Nullable(cmd.ExecuteScalar());
            }
        }

        object Scalar(string sql, SqlRewriter rw, Frame f)
        {
            using (SqliteCommand cmd = Command(sql, rw, f))
            {
                try { return Nullable(cmd.ExecuteScalar()); }
                catch (SqliteException ex) { throw Translate(ex, sql); }
            }
        }

        static object Nullable(object v) { return v is DBNull ? null : v; }

        SqliteCommand Command(string sql, SqlRewriter rw, Frame f)
        {
            SqliteCommand cmd = new SqliteCommand(sql, Db);
            foreach (string name in rw.UsedVariables)
                cmd.Parameters.AddWithValue(name, Values.ToSqlite(Lookup(name, f).Value));
            return cmd;
        }

        void RunStatement(TSqlStatement s, Frame f, bool counts)
        {
            SqlRewriter rw = new SqlRewriter(this, f);
            SelectStatement select = s as SelectStatement;
            QuerySpecification spec = select == null ? null : select.QueryExpression as QuerySpecification;
            string sql;
            if (spec != null && spec.SelectElements.Count > 0 && spec.SelectElements.All(e => e is SelectSetVariable))
            {
                AssignSelect(select, spec, rw, f);
                return;
            }
            if (select != null && select.Into != null)
            {
                int into = select.Into.FirstTokenIndex - 1;
                string name = select.Into.BaseIdentifier.Value;
                sql = "CREATE " + (name.StartsWith("#") ? "TEMP " : "") + "TABLE [" + name + "] AS "
                    + rw.Rewrite(s.FirstTokenIndex, into - 1, s) + " " + rw.Rewrite(select.Into.LastTokenIndex + 1, s.LastTokenIndex, s);
                counts = true;
                select = null;
            }
            else sql = rw.Rewrite(s.FirstTokenIndex, s.LastTokenIndex, s, s is CreateTableStatement);
            if (FmtOnly && select == null && !(s is CreateTableStatement)) return;
            using (SqliteCommand cmd = Command(sql, rw, f))
            {
                try
                {
                    if (select != null)
                    {
                        ResultSet rs = Read(cmd);
                        RowCount = rs.Rows.Count;
                        if (FmtOnly) rs.Rows.Clear();
                        Out.Events.Add(rs);
                    }
                    else
                    {
                        RowCount = cmd.ExecuteNonQuery();
                        if (s is CreateTableStatement || s is CreateViewStatement || s is DropTableStatement || s is DropViewStatement) RowCount = 0;
                        if (counts && !NoCount) Out.Events.Add(RowCount);
                    }
                }
                catch (SqliteException ex) { throw Translate(ex, sql); }
            }
        }

        void AssignSelect(SelectStatement select, QuerySpecification spec, SqlRewriter rw, Frame f)
        {
            List<SelectSetVariable> sets = spec.SelectElements.Cast<SelectSetVariable>().ToList();
            string sql = "SELECT " + string.Join(", ", sets.Select(e => rw.Rewrite(e.Expression.FirstTokenIndex, e.Expression.LastTokenIndex, select)))
                + " " + rw.Rewrite(sets.Last().LastTokenIndex + 1, select.LastTokenIndex, select);
            using (SqliteCommand cmd = Command(sql, rw, f))
            {
                try
                {
                    ResultSet rs = Read(cmd);
                    foreach (object[] row in rs.Rows)
                        for (int i = 0; i < sets.Count; i++)
                        {
                            Variable v = Lookup(sets[i].Variable.Name, f);
                            v.Value = Values.Coerce(v.Type, row[i] is DBNull ? null : row[i]);
                        }
                    RowCount = rs.Rows.Count;
                }
                catch (SqliteException ex) { throw Translate(ex, sql); }
            }
        }

        ResultSet Read(SqliteCommand cmd)
        {
            ResultSet rs = new ResultSet { Browse = Browse };
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                DataTable schema = Browse ? r.GetSchemaTable() : null;
                string[] declared = new string[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++) declared[i] = r.GetDataTypeName(i);
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        try { row[i] = r.GetValue(i); }
                        catch (Exception) { row[i] = DBNull.Value; }
                    }
                    rs.Rows.Add(row);
                }
                for (int i = 0; i < declared.Length; i++)
                {
                    string name = r.GetName(i);
                    Column c = Column.FromSqlType(name, declared[i]) ?? Column.FromValues(name, rs.Rows.Select(row => row[i]));
                    // Any column declared INTEGER is marked as identity here. SQL Server marks
                    // only IDENTITY columns.
                    if (string.Equals(declared[i], "INTEGER", StringComparison.OrdinalIgnoreCase)) c.Identity = true;
                    if (schema != null)
                    {
                        DataRow info = schema.Rows[i];
                        string table = info["BaseTableName"] as string, column = info["BaseColumnName"] as string;
                        if (!string.IsNullOrEmpty(table) && !string.IsNullOrEmpty(column))
                        {
                            c.BaseTable = table; c.BaseColumn = column; c.IsExpression = false;
                            c.IsKey = KeyColumns(table).Contains(column);
                        }
                    }
                    rs.Columns.Add(c);
                }
            }
            return rs;
        }

        public static SqlError Translate(SqliteException ex, string sql)
        {
            string m = ex.Message;
            int at;
            if ((at = m.IndexOf("no such table: ")) >= 0)
                return new SqlError(208, 16, "Invalid object name '" + m.Substring(at + 15).Trim() + "'.");
            if ((at = m.IndexOf("no such column: ")) >= 0)
                return new SqlError(207, 16, "Invalid column name '" + m.Substring(at + 16).Trim() + "'.");
            // A duplicate in a unique index also gives 2627 here. SQL Server gives 2601 for unique
            // indexes and 2627 for constraints.
            if (m.Contains("UNIQUE constraint failed"))
                return new SqlError(2627, 14, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. (" + m + ")");
            if (m.Contains("NOT NULL constraint failed"))
                return new SqlError(515, 16, "Cannot insert the value NULL into a column; column does not allow nulls. (" + m + ")");
            if (m.Contains("__isdate"))
                return new SqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
            if (m.Contains("already exists"))
                return new SqlError(2714, 16, "There is already an object with that name in the database. (" + m + ")");
            return new SqlError(50000, 16, m + " [SQLite: " + sql + "]");
        }

        /// <summary>The T-SQL text of a fragment, from its tokens.</summary>
        public static string Text(TSqlFragment fragment)
        {
            if (fragment == null) return null;
            return string.Concat(Enumerable.Range(fragment.FirstTokenIndex, fragment.LastTokenIndex - fragment.FirstTokenIndex + 1)
                .Select(i => fragment.ScriptTokenStream[i].Text));
        }

        /// <summary>Rows that SqlBulkCopy sent, inserted into a table.</summary>
        public long BulkInsert(string table, List<Column> columns, List<object[]> rows)
        {
            string sql = "INSERT INTO [" + table + "] (" + string.Join(", ", columns.Select(c => "[" + c.Name + "]")) + ") VALUES ("
                + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            using (SqliteTransaction tx = TranCount == 0 ? Db.BeginTransaction() : null)
            {
                foreach (object[] row in rows)
                    using (SqliteCommand cmd = new SqliteCommand(sql, Db))
                    {
                        for (int i = 0; i < columns.Count; i++) cmd.Parameters.AddWithValue("@p" + i, Values.ToSqlite(row[i]));
                        try { cmd.ExecuteNonQuery(); }
                        catch (SqliteException ex) { throw Translate(ex, sql); }
                    }
                if (tx != null) tx.Commit();
            }
            return rows.Count;
        }
    }
}
