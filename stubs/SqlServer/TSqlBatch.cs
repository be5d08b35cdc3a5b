// Part of the SQL Server stand-in (stubs/SqlServer): runs a T-SQL batch, or a stored procedure,
// statement by statement. Variables and control flow are kept here; each query and change is
// rewritten into SQLite's dialect and run on the session's SQLite connection.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class TSqlBatch
    {
        public const string ProductVersion = "11.0.2100.60";

        private sealed class ReturnSignal : Exception
        {
            public int Value;
        }

        private sealed class Env
        {
            public readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public string Procedure;
        }

        private readonly SqlConnection m_Connection;
        private readonly int m_Timeout;
        private readonly bool m_SchemaOnly, m_SingleRow, m_SingleResult, m_KeyInfo;
        private readonly List<ResultSet> m_Results = new List<ResultSet>();
        private int m_RecordsAffected = -1;
        private int m_RowCount;

        public TSqlBatch(SqlConnection connection, int timeout, CommandBehavior behavior)
        {
            m_Connection = connection;
            m_Timeout = timeout;
            m_SchemaOnly = (behavior & CommandBehavior.SchemaOnly) != 0;
            m_SingleRow = (behavior & CommandBehavior.SingleRow) != 0;
            m_SingleResult = (behavior & CommandBehavior.SingleResult) != 0;
            m_KeyInfo = (behavior & CommandBehavior.KeyInfo) != 0;
        }

        public static string VariableName(string name)
        {
            return name == null || name.StartsWith("@") ? name : "@" + name;
        }

        // ----------------------------------------------------------------------------------------
        // Session
        // ----------------------------------------------------------------------------------------

        public static void SetupSession(SqliteConnection sqlite)
        {
            sqlite.CreateFunction("getdate", () => SqlType.FormatDate(DateTime.Now), false);
            sqlite.CreateFunction<object, object, object, object>("dateadd", DateAdd, false);
            // Only ProductVersion is answered, and any other property gives null. SQL Server
            // returns values for properties such as Edition or ServerName.
            sqlite.CreateFunction<string, string>("serverproperty", p => string.Equals(p, "ProductVersion", StringComparison.OrdinalIgnoreCase) ? ProductVersion : null, true);
            sqlite.CreateFunction<string, string>("ssname", TSqlText.ObjectName, true);
            using (SqliteCommand cmd = sqlite.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; " +
                    "CREATE TABLE IF NOT EXISTS __standin_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT)";
                cmd.ExecuteNonQuery();
            }
        }

        private static object DateAdd(object part, object number, object date)
        {
            if (date == null || date is DBNull || number == null || number is DBNull)
                return null;
            DateTime value = (DateTime)SqlType.Parse("datetime").FromSqlite(date);
            double n = Convert.ToDouble(number, CultureInfo.InvariantCulture);
            switch (Convert.ToString(part).ToLowerInvariant())
            {
                case "day": value = value.AddDays(n); break;
                case "ms": value = value.AddMilliseconds(n); break;
                // Only the day and ms parts are handled. SQL Server's DATEADD also takes year,
                // month, hour, minute, second and others, and these throw ArgumentException here.
                default: throw new ArgumentException("DATEADD part " + part);
            }
            return SqlType.FormatDate(value);
        }

        public static SqlException ToSqlException(SqliteException e, string procedure)
        {
            int number = 50000;
            string message = e.Message;
            if (e.SqliteErrorCode == 19)
            {
                if (e.SqliteExtendedErrorCode == 1555 || e.SqliteExtendedErrorCode == 2067) number = 2627;
                else if (e.SqliteExtendedErrorCode == 1299) number = 515;
                else number = 547;
            }
            else if (message.Contains("no such table")) number = 208;
            else if (message.Contains("no such column")) number = 207;
            else if (message.Contains("syntax error")) number = 102;
            else if (message.Contains("already exists")) number = 2714;
            return new SqlException(number, message, procedure, e);
        }

        // ----------------------------------------------------------------------------------------
        // Command
        // ----------------------------------------------------------------------------------------

        public SqlDataReader Execute(SqlCommand command)
        {
            Env env = new Env();
            SqlParameter returnParameter = null;
            foreach (SqlParameter parameter in command.Parameters)
            {
                if (parameter.Direction == ParameterDirection.ReturnValue)
                    returnParameter = parameter;
                else if (parameter.Value != null || parameter.Direction != ParameterDirection.Input)
                    env.Vars[VariableName(parameter.ParameterName)] = ToVariable(parameter.Value, parameter);
            }
            int returnValue = 0;
            Dictionary<string, object> outputs;
            if (command.CommandType == CommandType.StoredProcedure)
            {
                List<KeyValuePair<string, object>> args = env.Vars.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToList();
                returnValue = CallProcedure(command.CommandText, args, out outputs);
            }
            else
            {
                try
                {
                    Run(TSqlText.Parse(command.CommandText ?? string.Empty), env);
                }
                catch (ReturnSignal signal)
                {
                    returnValue = signal.Value;
                }
                outputs = env.Vars;
            }
            foreach (SqlParameter parameter in command.Parameters)
            {
                object value;
                if (parameter.Direction == ParameterDirection.ReturnValue)
                    parameter.Value = returnValue;
                else if (parameter.Direction != ParameterDirection.Input && outputs.TryGetValue(VariableName(parameter.ParameterName), out value))
                    parameter.Value = SqlType.ToParameter(value, parameter.HasType ? parameter.DbType : (DbType?)null);
            }
            if (m_SingleResult && m_Results.Count > 1)
                m_Results.RemoveRange(1, m_Results.Count - 1);
            return new SqlDataReader(m_Results, m_RecordsAffected, m_KeyInfo);
        }

        /// <summary>A variable holds the parameter's value as the parameter's type would send it.</summary>
        private static object ToVariable(object value, SqlParameter parameter)
        {
            if (value == null || value is DBNull)
                return value;
            if (value is Enum)
                return Convert.ToInt64(value);
            return parameter.HasType ? SqlType.ToParameter(SqlType.ToSqlite(value, parameter.DbType), parameter.DbType) : value;
        }

        // ----------------------------------------------------------------------------------------
        // Statements
        // ----------------------------------------------------------------------------------------

        private void Run(List<Stmt> statements, Env env)
        {
            foreach (Stmt statement in statements)
                Run(statement, env);
        }

        private void Run(Stmt statement, Env env)
        {
            BlockStmt block = statement as BlockStmt;
            IfStmt ifStmt = statement as IfStmt;
            CreateProcedureStmt create = statement as CreateProcedureStmt;
            if (block != null)
                Run(block.Body, env);
            else if (ifStmt != null)
            {
                List<Token> condition = new List<Token> { Raw("SELECT CASE WHEN") };
                condition.AddRange(ifStmt.Condition);
                condition.Add(Raw("THEN 1 ELSE 0 END"));
                if (Convert.ToInt32(Query(condition, env).Rows[0][0]) == 1)
                    Run(ifStmt.Then, env);
                else if (ifStmt.Else != null)
                    Run(ifStmt.Else, env);
            }
            else if (create != null)
            {
                // If a procedure of the same name already exists, this insert breaks the table's
                // primary key. ToSqlException then reports 2627, where SQL Server reports 2714.
                Sql("INSERT INTO __standin_procedures (name, parameters, body) VALUES (@name, @parameters, @body)", null, env,
                    new Dictionary<string, object> { { "@name", TSqlText.ObjectName(create.Name) }, { "@parameters", create.Parameters }, { "@body", create.Body } });
            }
            else
                RunSimple(((SimpleStmt)statement).Tokens, env);
        }

        private static Token Raw(string text)
        {
            return new Token(TokenKind.Raw, text, 0, 0);
        }

        private void RunSimple(List<Token> t, Env env)
        {
            string first = t[0].Upper;
            switch (first)
            {
                case "SET":
                    if (t.Count > 2 && t[1].Kind == TokenKind.Variable && t[2].IsSymbol("="))
                        env.Vars[t[1].Text] = Scalar(t.GetRange(3, t.Count - 3), env);
                    return;
                case "DECLARE":
                    foreach (List<Token> part in TSqlText.SplitTopLevel(t, 1, t.Count, ","))
                    {
                        int equals = TSqlText.FindTopLevel(part, 0, x => x.IsSymbol("="));
                        // The declared type after the name is not used, so the variable keeps
                        // whatever the initial expression gives. SQL Server converts the value to
                        // the declared type; SET and SELECT assignments here do not convert
                        // either.
                        env.Vars[part[0].Text] = equals < 0 ? null : Scalar(part.GetRange(equals + 1, part.Count - equals - 1), env);
                    }
                    return;
                case "SELECT":
                    RunSelect(t, env);
                    return;
                case "EXEC": case "EXECUTE":
                    RunExec(t, env);
                    return;
                case "RETURN":
                    throw new ReturnSignal { Value = t.Count > 1 ? Convert.ToInt32(Scalar(t.GetRange(1, t.Count - 1), env)) : 0 };
                case "DROP":
                    if (t.Count > 2 && (t[1].Is("PROCEDURE") || t[1].Is("PROC")))
                    {
                        // Dropping a procedure that does not exist deletes nothing and raises no
                        // error, where SQL Server raises error 3701.
                        Sql("DELETE FROM __standin_procedures WHERE name = @name", null, env, new Dictionary<string, object> { { "@name", TSqlText.ObjectName(string.Join("", t.Skip(2).Select(x => x.Text))) } });
                        return;
                    }
                    break;
                case "INSERT":
                    if (t.Count > 1 && !t[1].Is("INTO"))
                        t = new List<Token> { t[0], Raw("INTO") }.Concat(t.Skip(1)).ToList();
                    break;
                case "UPDATE": case "DELETE": case "CREATE":
                    break;
                default:
                    // Any statement that reaches here with another first word, such as TRUNCATE
                    // TABLE, gets error 156, even though SQL Server runs it.
                    throw new SqlException(156, "Incorrect syntax near the keyword '" + t[0].Text + "'.", env.Procedure, null);
            }
            if (m_SchemaOnly && first != "CREATE" && first != "DROP")
                return;
            List<Token> rewritten = Rewrite(t);
            if (first == "CREATE" && t[1].Is("TABLE"))
                rewritten = TSqlText.CreateTable(rewritten);
            if (first == "INSERT")
                RefuseIdentityValue(rewritten, env);
            int changes = Sql(TSqlText.Emit(rewritten), Variables(rewritten), env, null);
            if (first == "INSERT" || first == "UPDATE" || first == "DELETE")
            {
                m_RowCount = changes;
                m_RecordsAffected = Math.Max(m_RecordsAffected, 0) + changes;
            }
        }

        /// <summary>
        /// An INSERT whose column list names an IDENTITY column (the table's INTEGER key, see
        /// TSqlText.CreateTable) is refused as SQL Server refuses it while IDENTITY_INSERT is OFF.
        /// </summary>
        private void RefuseIdentityValue(List<Token> t, Env env)
        {
            if (t.Count < 4 || !t[2].IsName || !t[3].IsSymbol("("))
                return;
            ResultSet identity = Query("SELECT name FROM pragma_table_info(@table) WHERE pk > 0 AND type = 'INTEGER'",
                new Dictionary<string, object> { { "@table", t[2].Text } });
            int close = TSqlText.FindTopLevel(t, 4, x => x.IsSymbol(")"));
            if (identity.Rows.Count > 0 && TSqlText.SplitTopLevel(t, 4, close, ",").Any(c => c.Count == 1 && string.Equals(c[0].Text, (string)identity.Rows[0][0], StringComparison.OrdinalIgnoreCase)))
                throw new SqlException(544, "Cannot insert explicit value for identity column in table '" + t[2].Text + "' when IDENTITY_INSERT is set to OFF.", env.Procedure, null);
        }

        private void RunSelect(List<Token> t, Env env)
        {
            if (t.Count > 2 && t[1].Kind == TokenKind.Variable && t[2].IsSymbol("="))
            {
                // SELECT @a = x, @b = y FROM ...: each row assigns, so the last one stays.
                int fromIndex = TSqlText.FindTopLevel(t, 1, x => x.Is("FROM"));
                int end = fromIndex < 0 ? t.Count : fromIndex;
                List<Token> query = new List<Token> { t[0] };
                List<string> targets = new List<string>();
                foreach (List<Token> item in TSqlText.SplitTopLevel(t, 1, end, ","))
                {
                    if (targets.Count > 0) query.Add(Raw(","));
                    targets.Add(item[0].Text);
                    query.AddRange(item.Skip(2));
                }
                query.AddRange(t.Skip(end));
                ResultSet assigned = Query(query, env);
                if (assigned.Rows.Count > 0)
                {
                    object[] last = assigned.Rows[assigned.Rows.Count - 1];
                    for (int i = 0; i < targets.Count; i++)
                        env.Vars[targets[i]] = last[i];
                }
                return;
            }
            int into = TSqlText.FindTopLevel(t, 1, x => x.Is("INTO"));
            if (into > 0)
            {
                // SELECT ... INTO table FROM ...: the table takes the columns' declared types.
                Token target = t[into + 1];
                ResultSet rows = Query(t.Take(into).Concat(t.Skip(into + 2)).ToList(), env);
                string name = TSqlText.Emit(new List<Token> { target });
                // The new table takes only each column's declared type. An IDENTITY column becomes
                // a plain int, and NOT NULL is dropped, whereas SQL Server's SELECT INTO keeps
                // both for columns selected directly.
                RunSimple(TSqlText.Tokenize("CREATE TABLE " + name + " (" + string.Join(", ", rows.Columns.Select(c => "[" + c.Name + "] " + c.Type.Declared)) + ")"), env);
                string insert = "INSERT INTO " + name + " VALUES (" + string.Join(", ", rows.Columns.Select((c, i) => "@v" + i)) + ")";
                foreach (object[] row in rows.Rows)
                    Sql(insert, null, env, Enumerable.Range(0, row.Length).ToDictionary(i => "@v" + i, i => row[i]));
                m_RowCount = rows.Rows.Count;
                return;
            }
            ResultSet result = Query(t, env);
            if (m_SchemaOnly) result.Rows.Clear();
            if (m_SingleRow && result.Rows.Count > 1) result.Rows.RemoveRange(1, result.Rows.Count - 1);
            m_Results.Add(result);
        }

        private void RunExec(List<Token> t, Env env)
        {
            int nameEnd = 1;
            while (nameEnd + 1 < t.Count && t[nameEnd + 1].IsSymbol(".")) nameEnd += 2;
            string name = t[nameEnd].Text;
            List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
            int position = 0;
            foreach (List<Token> arg in TSqlText.SplitTopLevel(t, nameEnd + 1, t.Count, ","))
            {
                if (arg.Count == 0) continue;
                List<Token> value = arg;
                string parameter = "#" + position++;
                if (arg.Count > 2 && arg[0].Kind == TokenKind.Variable && arg[1].IsSymbol("="))
                {
                    parameter = arg[0].Text;
                    value = arg.Skip(2).ToList();
                }
                args.Add(new KeyValuePair<string, object>(parameter, value.Count == 1 && value[0].Is("DEFAULT") ? null : Scalar(value, env) ?? DBNull.Value));
            }
            Dictionary<string, object> outputs;
            // The procedure's output values are discarded here. EXEC proc @p = @x OUTPUT leaves @x
            // unchanged, where SQL Server writes the value back to @x.
            CallProcedure(name, args, out outputs);
        }

        // ----------------------------------------------------------------------------------------
        // Procedures
        // ----------------------------------------------------------------------------------------

        private sealed class ProcedureParameter
        {
            public string Name, Type;
            public List<Token> Default;
            public bool Output;
        }

        private static List<ProcedureParameter> ParseParameters(string text)
        {
            List<Token> tokens = TSqlText.Tokenize(text ?? string.Empty);
            List<ProcedureParameter> parameters = new List<ProcedureParameter>();
            foreach (List<Token> part in TSqlText.SplitTopLevel(tokens, 0, tokens.Count, ","))
            {
                if (part.Count < 2) continue;
                ProcedureParameter parameter = new ProcedureParameter { Name = part[0].Text };
                int end = part.Count;
                if (part[end - 1].Is("OUTPUT") || part[end - 1].Is("OUT"))
                {
                    parameter.Output = true;
                    end--;
                }
                int equals = TSqlText.FindTopLevel(part, 1, x => x.IsSymbol("="));
                int typeEnd = equals < 0 ? end : equals;
                int typeStart = part[1].Is("AS") ? 2 : 1;
                parameter.Type = string.Join("", part.Skip(typeStart).Take(typeEnd - typeStart).Select(x => x.Text));
                if (equals >= 0)
                    parameter.Default = part.Skip(equals + 1).Take(end - equals - 1).ToList();
                parameters.Add(parameter);
            }
            return parameters;
        }

        private bool FindProcedure(string name, out List<ProcedureParameter> parameters, out string body)
        {
            ResultSet found = Query(TSqlText.Tokenize("SELECT parameters, body FROM __standin_procedures WHERE name = @name"), null,
                new Dictionary<string, object> { { "@name", TSqlText.ObjectName(name) } });
            parameters = found.Rows.Count > 0 ? ParseParameters((string)found.Rows[0][0]) : null;
            body = found.Rows.Count > 0 ? (string)found.Rows[0][1] : null;
            return found.Rows.Count > 0;
        }

        /// <summary>
        /// Calls a catalog or user procedure with arguments by name ("@x") or by position ("#0").
        /// An argument whose value is null was not passed, so the parameter's default applies.
        /// </summary>
        private int CallProcedure(string fullName, List<KeyValuePair<string, object>> args, out Dictionary<string, object> outputs)
        {
            string name = TSqlText.ObjectName(fullName);
            int group = 1;
            int semicolon = name.IndexOf(';');
            if (semicolon >= 0)
            {
                group = int.Parse(name.Substring(semicolon + 1), CultureInfo.InvariantCulture);
                name = name.Substring(0, semicolon);
            }
            outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string[] catalogParameters = Catalog.Parameters(name, group);
            if (catalogParameters != null)
            {
                Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> arg in args)
                {
                    string key = arg.Key.StartsWith("#") ? catalogParameters[int.Parse(arg.Key.Substring(1), CultureInfo.InvariantCulture)] : arg.Key;
                    named[key] = arg.Value;
                }
                m_Results.Add(new Catalog(this).Run(name, group, named));
                return 0;
            }
            List<ProcedureParameter> parameters;
            string body;
            if (!FindProcedure(name, out parameters, out body))
                throw new SqlException(2812, "Could not find stored procedure '" + name + "'.");
            Env env = new Env { Procedure = name };
            foreach (KeyValuePair<string, object> arg in args)
            {
                ProcedureParameter parameter = arg.Key.StartsWith("#")
                    ? parameters.ElementAtOrDefault(int.Parse(arg.Key.Substring(1), CultureInfo.InvariantCulture))
                    : parameters.FirstOrDefault(x => string.Equals(x.Name, arg.Key, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                    throw new SqlException(8144, "Procedure or function " + name + " has too many arguments specified.", name, null);
                if (arg.Value != null || parameter.Output)
                    env.Vars[parameter.Name] = arg.Value is DBNull ? null : arg.Value;
            }
            foreach (ProcedureParameter parameter in parameters)
            {
                if (env.Vars.ContainsKey(parameter.Name))
                    continue;
                if (parameter.Default == null)
                    throw new SqlException(201, "Procedure or function '" + name + "' expects parameter '" + parameter.Name + "', which was not supplied.", name, null);
                env.Vars[parameter.Name] = Scalar(parameter.Default, env);
            }
            int result = 0;
            try
            {
                Run(TSqlText.Parse(body), env);
            }
            catch (ReturnSignal signal)
            {
                result = signal.Value;
            }
            foreach (ProcedureParameter parameter in parameters.Where(x => x.Output))
                outputs[parameter.Name] = env.Vars[parameter.Name];
            return result;
        }

        /// <summary>The parameters of a user procedure, for sp_procedure_params_rowset.</summary>
        internal List<KeyValuePair<string, string>> ProcedureSignature(string name, out List<bool> outputs)
        {
            List<ProcedureParameter> parameters;
            string body;
            outputs = null;
            if (!FindProcedure(name, out parameters, out body))
                return null;
            outputs = parameters.Select(x => x.Output).ToList();
            return parameters.Select(x => new KeyValuePair<string, string>(x.Name, x.Type)).ToList();
        }

        // ----------------------------------------------------------------------------------------
        // SQLite
        // ----------------------------------------------------------------------------------------

        private List<Token> Rewrite(List<Token> tokens)
        {
            return TSqlText.Rewrite(tokens, m_Connection.ServerFolder, m_Connection.ActiveTransaction != null ? 1 : 0, m_RowCount);
        }

        private static List<string> Variables(List<Token> tokens)
        {
            return tokens.Where(x => x.Kind == TokenKind.Variable).Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private object Scalar(List<Token> expression, Env env)
        {
            List<Token> query = new List<Token> { Raw("SELECT") };
            query.AddRange(expression);
            return Query(query, env).Rows[0][0];
        }

        private SqliteCommand Command(string sql, List<string> variables, Env env, Dictionary<string, object> values)
        {
            SqliteCommand cmd = m_Connection.Sqlite.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 1;
            if (m_Connection.ActiveTransaction != null)
                cmd.Transaction = m_Connection.ActiveTransaction.Sqlite;
            foreach (string variable in variables ?? new List<string>())
            {
                object value;
                if (env == null || !env.Vars.TryGetValue(variable, out value))
                    throw new SqlException(137, "Must declare the scalar variable \"" + variable + "\".", env == null ? null : env.Procedure, null);
                cmd.Parameters.AddWithValue(variable, SqlType.ToSqlite(value, null));
            }
            if (values != null)
                foreach (KeyValuePair<string, object> value in values)
                    cmd.Parameters.AddWithValue(value.Key, SqlType.ToSqlite(value.Value, null));
            return cmd;
        }

        /// <summary>
        /// Runs one SQLite statement. A lock held by another session is waited for up to the
        /// command's timeout (-2 after it); a transaction whose snapshot another one has changed
        /// can never write, so it is the deadlock victim (1205).
        /// </summary>
        private T Retry<T>(Func<T> action, string procedure)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return action();
                }
                catch (SqliteException e) when (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6)
                {
                    if (e.SqliteExtendedErrorCode == 517)
                        throw new SqlException(1205, "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", procedure, e);
                    // m_Timeout counts only the time spent retrying while other sessions hold
                    // locks, so a long-running statement is never stopped. SqlClient's timeout
                    // covers the whole command.
                    if (m_Timeout > 0 && watch.Elapsed.TotalSeconds >= m_Timeout)
                        throw new SqlException(-2, "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.", procedure, e);
                }
                catch (SqliteException e)
                {
                    throw ToSqlException(e, procedure);
                }
            }
        }

        private int Sql(string sql, List<string> variables, Env env, Dictionary<string, object> values)
        {
            using (SqliteCommand cmd = Command(sql, variables, env, values))
                return Retry(() => cmd.ExecuteNonQuery(), env == null ? null : env.Procedure);
        }

        private ResultSet Query(List<Token> tokens, Env env)
        {
            List<Token> rewritten = Rewrite(tokens);
            return Query(new List<Token> { Raw(TSqlText.Emit(rewritten)) }, env, null, Variables(rewritten));
        }

        private ResultSet Query(List<Token> tokens, Env env, Dictionary<string, object> values, List<string> variables = null)
        {
            using (SqliteCommand cmd = Command(TSqlText.Emit(tokens), variables, env, values))
            {
                ResultSet result = Retry(() =>
                {
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        return Read(reader);
                }, env == null ? null : env.Procedure);
                m_RowCount = result.Rows.Count;
                return result;
            }
        }

        internal ResultSet Query(string sql, Dictionary<string, object> values)
        {
            return Query(new List<Token> { Raw(sql) }, null, values);
        }

        /// <summary>
        /// Reads a result whole. A column of a table takes its declared type; any other column
        /// takes the type of its first value.
        /// </summary>
        private ResultSet Read(SqliteDataReader reader)
        {
            ResultSet result = new ResultSet();
            int count = reader.FieldCount;
            if (count == 0)
                return result;
            DataTable schema = reader.GetSchemaTable();
            for (int i = 0; i < count; i++)
            {
                ResultColumn column = new ResultColumn { Name = reader.GetName(i) };
                string table = schema.Rows[i]["BaseTableName"] as string;
                string name = schema.Rows[i]["BaseColumnName"] as string;
                if (!string.IsNullOrEmpty(table) && !table.StartsWith("pragma_") && !table.StartsWith("sqlite_"))
                {
                    ResultSet info = Query("SELECT type, \"notnull\", pk FROM pragma_table_info(@table) WHERE name = @name COLLATE NOCASE",
                        new Dictionary<string, object> { { "@table", table }, { "@name", name } });
                    if (info.Rows.Count > 0)
                    {
                        string declared = (string)info.Rows[0][0];
                        bool key = Convert.ToInt64(info.Rows[0][2]) > 0;
                        column.Type = SqlType.Parse(declared);
                        column.IsKey = key;
                        column.AllowDBNull = !key && Convert.ToInt64(info.Rows[0][1]) == 0;
                        column.IsAutoIncrement = key && declared == "INTEGER";
                        column.BaseTableName = table;
                        column.BaseColumnName = name;
                    }
                }
                result.Columns.Add(column);
            }
            while (reader.Read())
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++)
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                result.Rows.Add(row);
            }
            for (int i = 0; i < count; i++)
            {
                ResultColumn column = result.Columns[i];
                if (column.Type == null)
                    column.Type = SqlType.FromValue(result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null));
                foreach (object[] row in result.Rows)
                    row[i] = column.Type.FromSqlite(row[i]);
            }
            return result;
        }
    }
}
