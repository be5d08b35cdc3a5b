// Part of the SQL Server stand-in (stubs/SqlServer): the server's catalog procedures, answered
// from SQLite's catalog. The stand-in's own table and SQLite's tables are never listed.
using System.Collections.Generic;
using System.Linq;

namespace System.Data.SqlClient
{
    internal sealed class Catalog
    {
        private const string UserTables =
            "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_standin!_%' ESCAPE '!'";

        private static readonly Dictionary<string, string[]> s_Parameters = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "sp_tables_rowset;1", new[] { "@table_name", "@table_schema", "@table_type" } },
            { "sp_tables_rowset;2", new[] { "@table_schema", "@table_type" } },
            { "sp_columns_rowset;1", new[] { "@table_name", "@table_schema", "@column_name" } },
            { "sp_primary_keys_rowset;1", new[] { "@table_name", "@table_schema" } },
            { "sp_procedures_rowset;2", new[] { "@procedure_schema" } },
            { "sp_procedure_params_rowset;1", new[] { "@procedure_name", "@group_number", "@procedure_schema", "@parameter_name" } },
            { "sp_foreign_keys_rowset;1", new[] { "@pk_table_name", "@pk_table_schema", "@foreignkey_tab_name", "@foreignkey_tab_schema" } },
        };

        private readonly TSqlBatch m_Batch;
        private Dictionary<string, object> m_Args;

        public Catalog(TSqlBatch batch)
        {
            m_Batch = batch;
        }

        /// <summary>The parameters of a catalog procedure in order, or null for any other name.</summary>
        public static string[] Parameters(string name, int group)
        {
            string[] parameters;
            return s_Parameters.TryGetValue(name + ";" + group, out parameters) ? parameters : null;
        }

        private string Arg(string name)
        {
            object value;
            return m_Args.TryGetValue(name, out value) && value != null && !(value is DBNull) ? Convert.ToString(value) : null;
        }

        private static bool Matches(string filter, string value)
        {
            return filter == null || string.Equals(TSqlText.ObjectName(filter), value, StringComparison.OrdinalIgnoreCase);
        }

        private static ResultSet Result(params object[] columns)
        {
            ResultSet result = new ResultSet();
            for (int i = 0; i < columns.Length; i += 2)
                result.Columns.Add(new ResultColumn { Name = (string)columns[i], Type = SqlType.Of((Type)columns[i + 1]) });
            return result;
        }

        private List<object[]> Rows(string sql, Dictionary<string, object> values)
        {
            return m_Batch.Query(sql, values).Rows;
        }

        private List<object[]> TableInfo(string table)
        {
            return Rows("SELECT name, type, \"notnull\", dflt_value, pk, cid FROM pragma_table_info(@table)", new Dictionary<string, object> { { "@table", table } });
        }

        public ResultSet Run(string name, int group, Dictionary<string, object> args)
        {
            m_Args = args;
            bool dbo = Matches(Arg("@table_schema") ?? Arg("@procedure_schema") ?? Arg("@pk_table_schema"), "dbo");
            switch (name.ToLowerInvariant() + ";" + group)
            {
                case "sp_tables_rowset;1":
                case "sp_tables_rowset;2":
                {
                    // Only four columns are returned here, and TABLE_CATALOG is null. SQL Server's
                    // sp_tables_rowset fills the catalog with the database name and adds columns
                    // such as TABLE_GUID, DESCRIPTION and DATE_CREATED. Every table is reported in
                    // schema dbo, so a filter on any other schema gives no rows.
                    ResultSet result = Result("TABLE_CATALOG", typeof(string), "TABLE_SCHEMA", typeof(string), "TABLE_NAME", typeof(string), "TABLE_TYPE", typeof(string));
                    foreach (object[] row in Rows(UserTables + " ORDER BY name", null))
                    {
                        string type = (string)row[1] == "view" ? "VIEW" : "TABLE";
                        if (dbo && Matches(Arg("@table_name"), (string)row[0]) && (Arg("@table_type") == null || Arg("@table_type") == type))
                            result.Rows.Add(new object[] { null, "dbo", row[0], type });
                    }
                    return result;
                }
                case "sp_columns_rowset;1":
                {
                    // SQL Server's sp_columns_rowset also returns columns such as IS_NULLABLE,
                    // DATA_TYPE and CHARACTER_MAXIMUM_LENGTH. This returns five, taking the
                    // default text from SQLite and wrapping it in parentheses.
                    ResultSet result = Result("TABLE_NAME", typeof(string), "COLUMN_NAME", typeof(string), "ORDINAL_POSITION", typeof(int),
                        "COLUMN_HASDEFAULT", typeof(bool), "COLUMN_DEFAULT", typeof(string));
                    string table = TSqlText.ObjectName(Arg("@table_name"));
                    if (dbo)
                        foreach (object[] row in TableInfo(table))
                            result.Rows.Add(new object[] { table, row[0], Convert.ToInt32(row[5]) + 1, row[3] != null, row[3] == null ? null : "(" + row[3] + ")" });
                    return result;
                }
                case "sp_primary_keys_rowset;1":
                {
                    ResultSet result = Result("TABLE_NAME", typeof(string), "COLUMN_NAME", typeof(string), "ORDINAL", typeof(int));
                    string table = TSqlText.ObjectName(Arg("@table_name"));
                    if (dbo)
                        foreach (object[] row in TableInfo(table).Where(r => Convert.ToInt32(r[4]) > 0).OrderBy(r => Convert.ToInt32(r[4])))
                            result.Rows.Add(new object[] { table, row[0], Convert.ToInt32(row[4]) });
                    return result;
                }
                case "sp_procedures_rowset;2":
                {
                    ResultSet result = Result("PROCEDURE_SCHEMA", typeof(string), "PROCEDURE_NAME", typeof(string), "PROCEDURE_TYPE", typeof(short));
                    foreach (object[] row in Rows("SELECT name FROM __standin_procedures ORDER BY name", null))
                        if (dbo)
                            result.Rows.Add(new object[] { "dbo", row[0] + ";1", (short)3 });
                    return result;
                }
                case "sp_procedure_params_rowset;1":
                {
                    ResultSet result = Result("PARAMETER_NAME", typeof(string), "ORDINAL_POSITION", typeof(short), "PARAMETER_TYPE", typeof(short),
                        "DATA_TYPE", typeof(short), "TYPE_NAME", typeof(string), "NUMERIC_PRECISION", typeof(short), "NUMERIC_SCALE", typeof(short));
                    List<bool> outputs = null;
                    List<KeyValuePair<string, string>> parameters = dbo ? m_Batch.ProcedureSignature(Arg("@procedure_name"), out outputs) : null;
                    if (parameters == null)
                        return result;
                    parameters.Insert(0, new KeyValuePair<string, string>("@RETURN_VALUE", "int"));
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        SqlType type = SqlType.Parse(parameters[i].Value);
                        short direction = i == 0 ? (short)4 : outputs[i - 1] ? (short)2 : (short)1;
                        bool numeric = type.Precision != 255 && type.ClrType != typeof(DateTime);
                        result.Rows.Add(new object[] { parameters[i].Key, (short)i, direction, DataType(type.Name), type.Name,
                                numeric ? (object)type.Precision : null, numeric && type.ClrType == typeof(decimal) ? (object)type.Scale : null });
                    }
                    return result;
                }
                case "sp_foreign_keys_rowset;1":
                {
                    ResultSet result = Result("PK_TABLE_NAME", typeof(string), "PK_COLUMN_NAME", typeof(string), "FK_TABLE_NAME", typeof(string), "FK_COLUMN_NAME", typeof(string));
                    string pkTable = TSqlText.ObjectName(Arg("@pk_table_name"));
                    string fkTable = Arg("@foreignkey_tab_name");
                    foreach (object[] table in Rows(UserTables + " AND type = 'table' ORDER BY name", null))
                    {
                        if (!dbo || !Matches(fkTable, (string)table[0]))
                            continue;
                        foreach (object[] key in Rows("SELECT \"table\", \"from\", \"to\" FROM pragma_foreign_key_list(@table) ORDER BY id, seq", new Dictionary<string, object> { { "@table", table[0] } }))
                        {
                            if (pkTable != null && !string.Equals((string)key[0], pkTable, StringComparison.OrdinalIgnoreCase))
                                continue;
                            // When a SQLite foreign key names no target column, the first primary
                            // key column of the referenced table is used.
                            object to = key[2] ?? TableInfo((string)key[0]).Where(r => Convert.ToInt32(r[4]) > 0).Select(r => r[0]).FirstOrDefault();
                            result.Rows.Add(new object[] { key[0], to, table[0], key[1] });
                        }
                    }
                    return result;
                }
            }
            throw new SqlException(2812, "Could not find stored procedure '" + name + "'.");
        }

        /// <summary>The OLE DB type code of a SQL Server type.</summary>
        private static short DataType(string typeName)
        {
            switch (typeName)
            {
                case "smallint": return 2;
                case "int": return 3;
                case "real": return 4;
                case "float": return 5;
                case "money": return 6;
                case "bit": return 11;
                case "tinyint": return 17;
                case "binary": case "varbinary": case "image": return 128;
                case "char": case "varchar": case "text": return 129;
                case "decimal": case "numeric": return 131;
                case "datetime": return 135;
                // Types not listed here, such as bigint or uniqueidentifier, are reported as 130
                // (DBTYPE_WSTR). SQL Server gives them their own OLE DB codes, 20 and 72.
                default: return 130;
            }
        }
    }
}
