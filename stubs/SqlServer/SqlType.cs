// Part of the SQL Server stand-in (stubs/SqlServer): a column's declared SQL Server type decides
// its .NET type and schema figures, and how values go to and come from SQLite.
using System.Globalization;
using System.Text;

namespace System.Data.SqlClient
{
    internal sealed class SqlType
    {
        /// <summary>
        /// Milliseconds are kept exactly by this format, while SQL Server's datetime rounds them to
        /// steps of .000, .003 or .007 seconds.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const short NotApplicable = 255;

        public string Name;
        public Type ClrType;
        public int Size;
        public short Precision = NotApplicable;
        public short Scale = NotApplicable;
        /// <summary>The type as a column definition, for tables made by SELECT ... INTO.</summary>
        public string Declared;

        private static SqlType Make(string name, Type clrType, int size, short precision, short scale, string declared)
        {
            return new SqlType { Name = name, ClrType = clrType, Size = size, Precision = precision, Scale = scale, Declared = declared };
        }

        /// <summary>
        /// Reads a declared type such as "varchar(20)" or "decimal(10,2)". INTEGER is the type the
        /// stand-in gives an IDENTITY column, an int.
        /// </summary>
        public static SqlType Parse(string declared)
        {
            string text = (declared ?? string.Empty).Trim();
            int paren = text.IndexOf('(');
            string name = (paren < 0 ? text : text.Substring(0, paren)).Trim().ToLowerInvariant();
            string[] args = paren < 0 ? new string[0] : text.Substring(paren + 1).TrimEnd(')').Split(',');
            int length = 0;
            if (args.Length > 0 && !int.TryParse(args[0].Trim(), out length))
                length = int.MaxValue;
            switch (name)
            {
                case "int": case "integer":
                    return Make("int", typeof(int), 4, 10, NotApplicable, "int");
                case "smallint":
                    return Make(name, typeof(short), 2, 5, NotApplicable, name);
                case "tinyint":
                    return Make(name, typeof(byte), 1, 3, NotApplicable, name);
                case "bigint":
                    return Make(name, typeof(long), 8, 19, NotApplicable, name);
                case "bit":
                    return Make(name, typeof(bool), 1, NotApplicable, NotApplicable, name);
                case "char": case "varchar": case "nchar": case "nvarchar":
                    if (args.Length == 0) length = 1;
                    return Make(name, typeof(string), length, NotApplicable, NotApplicable, name + "(" + length + ")");
                case "text":
                    return Make(name, typeof(string), int.MaxValue, NotApplicable, NotApplicable, name);
                case "datetime":
                    return Make(name, typeof(DateTime), 8, 23, 3, name);
                case "decimal": case "numeric":
                    short precision = args.Length > 0 ? short.Parse(args[0].Trim()) : (short)18;
                    short scale = args.Length > 1 ? short.Parse(args[1].Trim()) : (short)0;
                    return Make(name, typeof(decimal), 17, precision, scale, name + "(" + precision + "," + scale + ")");
                case "money":
                    return Make(name, typeof(decimal), 8, 19, 4, name);
                case "float":
                    return Make(name, typeof(double), 8, 15, NotApplicable, name);
                case "real":
                    return Make(name, typeof(float), 4, 7, NotApplicable, name);
                case "binary": case "varbinary":
                    if (args.Length == 0) length = 1;
                    return Make(name, typeof(byte[]), length, NotApplicable, NotApplicable, name + "(" + length + ")");
                case "image":
                    return Make(name, typeof(byte[]), int.MaxValue, NotApplicable, NotApplicable, name);
                // Any type name not listed, such as uniqueidentifier or date, is described as
                // nvarchar(4000) with a string value, not as the SQL Server type with its own .NET
                // type.
                default:
                    return Make("nvarchar", typeof(string), 4000, NotApplicable, NotApplicable, "nvarchar(4000)");
            }
        }

        /// <summary>The type of a column with no declared type comes from its value.</summary>
        public static SqlType FromValue(object value)
        {
            if (value is double) return Parse("float");
            if (value is string) return Parse("nvarchar(4000)");
            if (value is byte[]) return Parse("varbinary(8000)");
            if (value is long && ((long)value > int.MaxValue || (long)value < int.MinValue)) return Parse("bigint");
            return Parse("int");
        }

        public static SqlType Of(Type clrType)
        {
            if (clrType == typeof(short)) return Parse("smallint");
            if (clrType == typeof(int)) return Parse("int");
            if (clrType == typeof(bool)) return Parse("bit");
            return Parse("nvarchar(128)");
        }

        public static string FormatDate(DateTime value)
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Turns a value read from SQLite into this type's .NET value; null stays null.</summary>
        public object FromSqlite(object value)
        {
            if (value == null || value is DBNull)
                return null;
            if (ClrType == typeof(string))
                return value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (ClrType == typeof(byte[]))
                return value is string ? Encoding.UTF8.GetBytes((string)value) : (byte[])value;
            if (ClrType == typeof(DateTime))
                return value is string ? DateTime.Parse((string)value, CultureInfo.InvariantCulture) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (ClrType == typeof(bool))
                return value is string ? ((string)value == "1" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase)) : Convert.ToInt64(value) != 0;
            return Convert.ChangeType(value, ClrType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a parameter's or variable's value into what SQLite stores, converted to the
        /// parameter's type when it has one, as SqlClient converts it.
        /// </summary>
        public static object ToSqlite(object value, DbType? type)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (type == null || type == DbType.Object)
            {
                if (value is DateTime) return FormatDate((DateTime)value);
                if (value is bool) return (bool)value ? 1L : 0L;
                if (value is Enum || value is int || value is short || value is byte || value is long) return Convert.ToInt64(value);
                // Decimal, money and float values are sent to SQLite as double, so a decimal keeps
                // only double's precision. SQL Server stores the exact decimal value.
                if (value is decimal || value is float) return Convert.ToDouble(value);
                if (value is Guid) return value.ToString();
                return value;
            }
            switch (type.Value)
            {
                case DbType.Byte: case DbType.SByte: case DbType.Int16: case DbType.Int32: case DbType.Int64:
                case DbType.UInt16: case DbType.UInt32: case DbType.UInt64:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case DbType.Boolean:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1L : 0L;
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: case DbType.DateTimeOffset:
                    return FormatDate(Convert.ToDateTime(value, CultureInfo.InvariantCulture));
                // As with untyped values, a Decimal or Currency parameter goes to SQLite as a
                // double, not as an exact decimal the way SQL Server receives it.
                case DbType.Decimal: case DbType.Double: case DbType.Single: case DbType.Currency: case DbType.VarNumeric:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DbType.Binary:
                    return (byte[])value;
                default:
                    return value is DateTime ? FormatDate((DateTime)value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The .NET value of a parameter's DbType, for values written back to it.</summary>
        public static object ToParameter(object value, DbType? type)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (type == null)
                return value;
            switch (type.Value)
            {
                case DbType.Int16: return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case DbType.Int32: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case DbType.Int64: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case DbType.Byte: return Convert.ToByte(value, CultureInfo.InvariantCulture);
                case DbType.Boolean: return Parse("bit").FromSqlite(value);
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: return Parse("datetime").FromSqlite(value);
                case DbType.Decimal: case DbType.Currency: return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case DbType.Double: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DbType.Single: return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                case DbType.Binary: return (byte[])value;
                case DbType.Object: return value;
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
