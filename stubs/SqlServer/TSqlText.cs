// Part of the SQL Server stand-in (stubs/SqlServer): T-SQL text as tokens, the statements of a
// batch, and the rewriting of T-SQL's dialect into SQLite's.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Data.SqlClient
{
    internal enum TokenKind { Word, Quoted, String, Number, Variable, Symbol, Raw }

    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Start, End;

        public Token(TokenKind kind, string text, int start, int end)
        {
            Kind = kind;
            Text = text;
            Start = start;
            End = end;
        }

        public bool Is(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSymbol(string symbol)
        {
            return Kind == TokenKind.Symbol && Text == symbol;
        }

        /// <summary>A name, bare or in brackets.</summary>
        public bool IsName { get { return Kind == TokenKind.Word || Kind == TokenKind.Quoted; } }

        public string Upper { get { return Kind == TokenKind.Word ? Text.ToUpperInvariant() : null; } }
    }

    internal abstract class Stmt { }

    internal sealed class SimpleStmt : Stmt
    {
        public List<Token> Tokens;
    }

    internal sealed class BlockStmt : Stmt
    {
        public readonly List<Stmt> Body = new List<Stmt>();
    }

    internal sealed class IfStmt : Stmt
    {
        public List<Token> Condition;
        public Stmt Then, Else;
    }

    internal sealed class CreateProcedureStmt : Stmt
    {
        public string Name, Parameters, Body;
    }

    internal static class TSqlText
    {
        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "ELSE", "BEGIN", "END", "RETURN",
            "EXEC", "EXECUTE", "CREATE", "DROP"
        };

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@';
        }

        public static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                    i++;
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? n : close + 2;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    StringBuilder text = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= n) throw new SqlException(105, "Unclosed quotation mark after the character string '" + text + "'.");
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < n && sql[i + 1] == '\'') { text.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        text.Append(sql[i++]);
                    }
                    tokens.Add(new Token(TokenKind.String, text.ToString(), start, i));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    StringBuilder text = new StringBuilder();
                    i++;
                    while (i < n && !(sql[i] == close && !(i + 1 < n && sql[i + 1] == close)))
                    {
                        if (sql[i] == close) i++;
                        text.Append(sql[i++]);
                    }
                    // An identifier opened with [ or " but never closed runs to the end of the
                    // text and is kept without an error, whereas SQL Server rejects the batch with
                    // an unclosed quotation mark error.
                    i++;
                    tokens.Add(new Token(TokenKind.Quoted, text.ToString(), start, i));
                }
                else if (c == '@')
                {
                    i++;
                    while (i < n && IsWordChar(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Variable, sql.Substring(start, i - start), start, i));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start), start, i));
                }
                else if (IsWordChar(c))
                {
                    while (i < n && IsWordChar(sql[i])) i++;
                    // "name;2" is a procedure with its group number, not the end of a statement.
                    if (i + 1 < n && sql[i] == ';' && char.IsDigit(sql[i + 1]))
                    {
                        i++;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    tokens.Add(new Token(TokenKind.Word, sql.Substring(start, i - start), start, i));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : null;
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||")
                        i += 2;
                    else
                        i++;
                    tokens.Add(new Token(TokenKind.Symbol, sql.Substring(start, i - start), start, i));
                }
            }
            return tokens;
        }

        // ----------------------------------------------------------------------------------------
        // Statements
        // ----------------------------------------------------------------------------------------

        public static List<Stmt> Parse(string sql)
        {
            List<Token> tokens = Tokenize(sql);
            List<Stmt> statements = new List<Stmt>();
            int p = 0;
            while (p < tokens.Count)
            {
                if (tokens[p].IsSymbol(";")) { p++; continue; }
                statements.Add(ParseStatement(sql, tokens, ref p));
            }
            return statements;
        }

        private static Stmt ParseStatement(string sql, List<Token> t, ref int p)
        {
            while (p < t.Count && t[p].IsSymbol(";")) p++;
            if (p >= t.Count)
                throw new SqlException(102, "Incorrect syntax near the end of the batch.");
            Token first = t[p];
            bool transaction = p + 1 < t.Count && (t[p + 1].Is("TRAN") || t[p + 1].Is("TRANSACTION"));
            if (first.Is("BEGIN") && !transaction)
            {
                p++;
                BlockStmt block = new BlockStmt();
                while (p < t.Count && !t[p].Is("END"))
                {
                    if (t[p].IsSymbol(";")) { p++; continue; }
                    block.Body.Add(ParseStatement(sql, t, ref p));
                }
                if (p >= t.Count)
                    throw new SqlException(102, "Incorrect syntax: BEGIN without END.");
                p++;
                return block;
            }
            if (first.Is("IF"))
            {
                p++;
                IfStmt statement = new IfStmt();
                statement.Condition = Collect(t, ref p, "IF");
                statement.Then = ParseStatement(sql, t, ref p);
                int q = p;
                while (q < t.Count && t[q].IsSymbol(";")) q++;
                if (q < t.Count && t[q].Is("ELSE"))
                {
                    p = q + 1;
                    statement.Else = ParseStatement(sql, t, ref p);
                }
                return statement;
            }
            if (first.Is("CREATE") && p + 1 < t.Count && (t[p + 1].Is("PROCEDURE") || t[p + 1].Is("PROC")))
            {
                // The procedure is the rest of the batch: its parameters up to AS, then its body.
                int nameEnd = p + 2;
                while (nameEnd + 1 < t.Count && t[nameEnd + 1].IsSymbol(".")) nameEnd += 2;
                int asIndex = nameEnd + 1, depth = 0;
                while (asIndex < t.Count && !(depth == 0 && t[asIndex].Is("AS")))
                {
                    if (t[asIndex].IsSymbol("(")) depth++;
                    if (t[asIndex].IsSymbol(")")) depth--;
                    asIndex++;
                }
                if (asIndex >= t.Count)
                    throw new SqlException(102, "Incorrect syntax near the procedure: AS is missing.");
                CreateProcedureStmt create = new CreateProcedureStmt();
                create.Name = t[nameEnd].Text;
                create.Parameters = sql.Substring(t[nameEnd].End, t[asIndex].Start - t[nameEnd].End).Trim();
                if (create.Parameters.StartsWith("(") && create.Parameters.EndsWith(")"))
                    create.Parameters = create.Parameters.Substring(1, create.Parameters.Length - 2);
                create.Body = sql.Substring(t[asIndex].End);
                p = t.Count;
                return create;
            }
            SimpleStmt simple = new SimpleStmt();
            if (first.Is("CREATE") && p + 1 < t.Count && t[p + 1].Is("VIEW"))
            {
                simple.Tokens = t.GetRange(p, t.Count - p);
                p = t.Count;
                return simple;
            }
            p++;
            simple.Tokens = new List<Token> { first };
            simple.Tokens.AddRange(Collect(t, ref p, transaction ? "TRAN" : first.Upper));
            return simple;
        }

        /// <summary>
        /// Takes the tokens of one statement, up to the first keyword at its top level that starts
        /// the next one.
        /// </summary>
        private static List<Token> Collect(List<Token> t, ref int p, string kind)
        {
            List<Token> result = new List<Token>();
            int depth = 0, caseDepth = 0;
            bool values = false, set = false;
            while (p < t.Count)
            {
                Token token = t[p];
                if (token.IsSymbol("(")) depth++;
                else if (token.IsSymbol(")")) depth--;
                else if (depth == 0 && token.IsSymbol(";")) { p++; break; }
                else if (depth == 0 && token.Kind == TokenKind.Word)
                {
                    string word = token.Upper;
                    if (word == "CASE") caseDepth++;
                    else if (word == "END" && caseDepth > 0) caseDepth--;
                    else if ((word == "END" || word == "ELSE") && caseDepth == 0) break;
                    else if (word == "VALUES") values = true;
                    else if (StatementStarts.Contains(word) && caseDepth == 0)
                    {
                        Token previous = result.Count > 0 ? result[result.Count - 1] : null;
                        bool union = previous != null && (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT"));
                        if (word == "SELECT" && (union || (kind == "INSERT" && !values))) { }
                        else if (word == "SET" && kind == "UPDATE" && !set) set = true;
                        else break;
                    }
                }
                result.Add(token);
                p++;
            }
            return result;
        }

        public static List<List<Token>> SplitTopLevel(List<Token> tokens, int from, int to, string separator)
        {
            List<List<Token>> parts = new List<List<Token>>();
            List<Token> current = new List<Token>();
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                Token token = tokens[i];
                if (token.IsSymbol("(")) depth++;
                if (token.IsSymbol(")")) depth--;
                if (depth == 0 && (token.IsSymbol(separator) || token.Is(separator)))
                {
                    parts.Add(current);
                    current = new List<Token>();
                }
                else
                    current.Add(token);
            }
            if (current.Count > 0 || parts.Count > 0)
                parts.Add(current);
            return parts;
        }

        public static int FindTopLevel(List<Token> tokens, int from, Func<Token, bool> match)
        {
            int depth = 0;
            for (int i = from; i < tokens.Count; i++)
            {
                if (depth == 0 && match(tokens[i])) return i;
                if (tokens[i].IsSymbol("(")) depth++;
                if (tokens[i].IsSymbol(")")) depth--;
            }
            return -1;
        }

        private static int MatchingParen(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].IsSymbol("(")) depth++;
                if (tokens[i].IsSymbol(")") && --depth == 0) return i;
            }
            throw new SqlException(102, "Incorrect syntax: a parenthesis is not closed.");
        }

        /// <summary>An object's name without "tempdb..", a schema or brackets.</summary>
        public static string ObjectName(string name)
        {
            if (name == null) return null;
            string text = name.Trim();
            if (text.StartsWith("tempdb..", StringComparison.OrdinalIgnoreCase)) text = text.Substring(8);
            int dot = text.LastIndexOf('.');
            if (dot >= 0) text = text.Substring(dot + 1);
            return text.Trim('[', ']', '"');
        }

        // ----------------------------------------------------------------------------------------
        // Dialect
        // ----------------------------------------------------------------------------------------

        public const string Objects =
            "(SELECT rowid AS id, name FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' " +
            "UNION ALL SELECT -rowid, name FROM sqlite_temp_master WHERE type = 'table' " +
            "UNION ALL SELECT 1000000 + rowid, name FROM __standin_procedures)";

        private const string References =
            "(SELECT DISTINCT m.rowid AS fkeyid, (SELECT r.rowid FROM sqlite_master r WHERE r.type = 'table' AND r.name = f.\"table\" COLLATE NOCASE) AS rkeyid, f.id AS constid " +
            "FROM sqlite_master m, pragma_foreign_key_list(m.name) f WHERE m.type = 'table')";

        private static Token Raw(string text)
        {
            return new Token(TokenKind.Raw, text, 0, 0);
        }

        private static string Databases(string folder)
        {
            List<string> rows = new List<string>();
            foreach (string file in Directory.GetFiles(folder, "*.db").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                rows.Add("SELECT '" + Path.GetFileNameWithoutExtension(file).Replace("'", "''") + "' AS name, 90 AS cmptlevel");
            return "(" + string.Join(" UNION ALL ", rows) + ")";
        }

        /// <summary>
        /// Rewrites T-SQL's dialect into SQLite's: schema prefixes, temp table names, table hints,
        /// the catalog views and the functions that SQLite names otherwise.
        /// </summary>
        public static List<Token> Rewrite(List<Token> input, string serverFolder, int tranCount, int rowCount)
        {
            List<Token> t = new List<Token>();
            for (int i = 0; i < input.Count; i++)
            {
                Token token = input[i];
                Token next = i + 1 < input.Count ? input[i + 1] : null;
                bool call = next != null && next.IsSymbol("(");
                if (token.Is("master") && next != null && next.IsSymbol("."))
                {
                    int j = i + 1;
                    while (j < input.Count && (input[j].IsSymbol(".") || input[j].Is("dbo"))) j++;
                    if (j < input.Count && input[j].Is("sysdatabases"))
                    {
                        t.Add(Raw(Databases(serverFolder)));
                        i = j;
                        continue;
                    }
                }
                if (token.Is("tempdb") && next != null && next.IsSymbol(".")) { i++; if (i + 1 < input.Count && input[i + 1].IsSymbol(".")) i++; continue; }
                if ((token.Is("dbo") || (token.Kind == TokenKind.Quoted && token.Text == "dbo")) && next != null && next.IsSymbol(".")) { i++; continue; }
                if (token.Is("sysreferences") && !(t.Count > 0 && t[t.Count - 1].IsSymbol("."))) { t.Add(Raw(References)); continue; }
                // SQLite's IFNULL returns whichever value it picks unchanged, while SQL Server's
                // ISNULL converts its result to the type of its first argument, so a longer
                // replacement value can be truncated there but never here.
                if (token.Is("ISNULL") && call) { t.Add(new Token(TokenKind.Word, "IFNULL", 0, 0)); continue; }
                if (token.Is("SCOPE_IDENTITY") && call) { t.Add(Raw("last_insert_rowid")); continue; }
                if (token.Kind == TokenKind.Variable && token.Text.StartsWith("@@"))
                {
                    string name = token.Text.ToUpperInvariant();
                    if (name == "@@TRANCOUNT") { t.Add(Raw(tranCount.ToString(CultureInfo.InvariantCulture))); continue; }
                    if (name == "@@ROWCOUNT") { t.Add(Raw(rowCount.ToString(CultureInfo.InvariantCulture))); continue; }
                }
                if (token.Is("WITH") && call && i + 2 < input.Count && input[i + 2].Is("TABLOCKX"))
                {
                    // The whole WITH (TABLOCKX ...) hint is dropped, so no exclusive table lock is
                    // taken, unlike SQL Server, which holds one on that table for the rest of the
                    // transaction.
                    i = MatchingParen(input, i + 1);
                    continue;
                }
                if (token.Is("COLLATE") && next != null && next.Is("database_default")) { i++; continue; }
                if (token.Is("DATEADD") && call && i + 2 < input.Count && input[i + 2].Kind == TokenKind.Word)
                {
                    t.Add(token);
                    t.Add(next);
                    t.Add(new Token(TokenKind.String, input[i + 2].Text.ToLowerInvariant(), 0, 0));
                    i += 2;
                    continue;
                }
                if ((token.Is("CONVERT") || token.Is("OBJECT_ID") || token.Is("OBJECT_NAME")) && call)
                {
                    int close = MatchingParen(input, i + 1);
                    List<List<Token>> args = SplitTopLevel(input, i + 2, close, ",");
                    // Only the type and the value of CONVERT are used. A style argument, as in
                    // CONVERT(varchar, somedate, 120), is ignored here, while SQL Server formats
                    // the result by it. A second argument to OBJECT_ID or OBJECT_NAME is ignored
                    // too, so OBJECT_ID(name, 'U') matches a table, view or procedure alike.
                    List<Token> inner = Rewrite(args.Count > 1 && token.Is("CONVERT") ? args[1] : args[0], serverFolder, tranCount, rowCount);
                    t.Add(Raw("("));
                    if (token.Is("CONVERT"))
                    {
                        string type = string.Join("", args[0].Select(a => a.Text)).ToLowerInvariant();
                        t.Add(Raw("CAST("));
                        t.AddRange(inner);
                        // Any char or varchar type becomes TEXT with its length dropped, so
                        // CONVERT(varchar(3), 'abcdef') gives 'abcdef' here, where SQL Server
                        // truncates the result to 'abc'.
                        t.Add(Raw(type.StartsWith("var") || type.StartsWith("nvar") || type.Contains("char") ? " AS TEXT)" : " AS " + type + ")"));
                    }
                    else if (token.Is("OBJECT_ID"))
                    {
                        t.Add(Raw("SELECT id FROM " + Objects + " WHERE name = ssname("));
                        t.AddRange(inner);
                        t.Add(Raw(") COLLATE NOCASE"));
                    }
                    else
                    {
                        t.Add(Raw("SELECT name FROM " + Objects + " WHERE id = ("));
                        t.AddRange(inner);
                        t.Add(Raw(")"));
                    }
                    t.Add(Raw(")"));
                    i = close;
                    continue;
                }
                t.Add(token);
            }
            return t;
        }

        /// <summary>Writes tokens back as SQLite text; #temp names are quoted.</summary>
        public static string Emit(List<Token> tokens)
        {
            StringBuilder sql = new StringBuilder();
            Token previous = null;
            foreach (Token token in tokens)
            {
                bool glue = previous != null && (previous.IsSymbol(".") || token.IsSymbol(".") || previous.IsSymbol("(") || token.IsSymbol(")")
                    || token.IsSymbol(",") || (token.IsSymbol("(") && previous.Kind == TokenKind.Word));
                if (previous != null && !glue) sql.Append(' ');
                switch (token.Kind)
                {
                    case TokenKind.String:
                        sql.Append('\'').Append(token.Text.Replace("'", "''")).Append('\'');
                        break;
                    case TokenKind.Quoted:
                        sql.Append('[').Append(token.Text).Append(']');
                        break;
                    case TokenKind.Word:
                        if (token.Text.StartsWith("#")) sql.Append('[').Append(token.Text).Append(']');
                        else sql.Append(token.Text);
                        break;
                    default:
                        sql.Append(token.Text);
                        break;
                }
                previous = token;
            }
            return sql.ToString();
        }

        /// <summary>
        /// Writes CREATE TABLE in SQLite's terms: an IDENTITY column becomes the table's
        /// autoincrement key, expression defaults get parentheses, text compares without case as
        /// SQL Server's default collation does, and a #table is a temp table.
        /// </summary>
        public static List<Token> CreateTable(List<Token> t)
        {
            int open = FindTopLevel(t, 2, x => x.IsSymbol("("));
            if (open < 0)
                return t;
            int close = MatchingParen(t, open);
            List<List<Token>> elements = SplitTopLevel(t, open + 1, close, ",");
            List<string> output = new List<string>();
            foreach (List<Token> element in elements)
            {
                if (element.Count == 0) continue;
                List<Token> e = element;
                if (e[0].Is("CONSTRAINT") || e[0].Is("PRIMARY") || e[0].Is("FOREIGN") || e[0].Is("UNIQUE") || e[0].Is("CHECK"))
                {
                    output.Add(Emit(e));
                    continue;
                }
                int typeEnd = 2;
                if (e.Count > 2 && e[2].IsSymbol("(")) typeEnd = MatchingParen(e, 2) + 1;
                string type = Emit(e.GetRange(1, typeEnd - 1));
                string baseType = e[1].Text.ToLowerInvariant();
                List<Token> rest = new List<Token>();
                bool isIdentity = false, collate = false;
                for (int i = typeEnd; i < e.Count; i++)
                {
                    if (e[i].Is("IDENTITY"))
                    {
                        isIdentity = true;
                        // The seed and increment in IDENTITY(seed, increment) are skipped, so keys
                        // come from SQLite's AUTOINCREMENT counter, starting at 1 in an empty
                        // table and rising by 1. In SQL Server, IDENTITY(100, 5) gives 100, 105,
                        // 110 instead.
                        if (i + 1 < e.Count && e[i + 1].IsSymbol("(")) i = MatchingParen(e, i + 1);
                        continue;
                    }
                    if (e[i].Is("COLLATE")) collate = true;
                    rest.Add(e[i]);
                    if (e[i].Is("DEFAULT") && i + 2 < e.Count && e[i + 1].Kind == TokenKind.Word && e[i + 2].IsSymbol("(") && !e[i + 1].Is("NULL"))
                    {
                        int end = MatchingParen(e, i + 2);
                        rest.Add(Raw("(" + Emit(e.GetRange(i + 1, end - i)) + ")"));
                        i = end;
                    }
                }
                string text = Emit(e.GetRange(0, 1)) + " " + type;
                if (isIdentity)
                {
                    text = Emit(e.GetRange(0, 1)) + " INTEGER PRIMARY KEY AUTOINCREMENT";
                    rest.RemoveAll(x => x.Is("PRIMARY") || x.Is("KEY"));
                }
                if (!collate && (baseType.EndsWith("char") || baseType.EndsWith("text") || baseType == "sysname"))
                    rest.Add(Raw("COLLATE NOCASE"));
                output.Add(rest.Count > 0 ? text + " " + Emit(rest) : text);
            }
            bool temp = t[2].Text.StartsWith("#");
            List<Token> result = new List<Token> { Raw(temp ? "CREATE TEMP TABLE" : "CREATE TABLE") };
            result.AddRange(t.GetRange(2, open - 2));
            result.Add(Raw("(" + string.Join(", ", output) + ")"));
            return result;
        }
    }
}
