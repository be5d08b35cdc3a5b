/*
 * Describes one result column, built from one row of a reader schema table. The constructor reads
 * the name, size, precision, scale and auto-increment flag from that row. It then maps the
 * column's .NET type code to a ColumnTypes value, which RecordDataVector uses to pick a reader
 * getter, and to a DbType. String columns get their DbType from the SQL type name instead.
 * Default-value details come from an optional per-table lookup keyed by column name.
 */
using System;
using System.Data;

namespace Cydemex.TalroZa.Server.DbCore
{
    // --------------------------------------
    // DbColumn
    // --------------------------------------

    public class DbColumn
    {

        // --------------------------------------
        // Properties
        // --------------------------------------

        private Int32 m_Index;
        /// <summary>
        /// Position in the schema table. DbColumns passes the row number here.
        /// </summary>
        public Int32 ColumnIndex
        {
            get
            {
                return m_Index;
            }
        }

        private String m_Name;
        public String Name
        {
            get
            {
                return m_Name;
            }
        }

        private Int32 m_Size;
        public Int32 Size
        {
            get
            {
                return m_Size;
            }
        }

        private Byte m_Precision;
        public Byte Precision
        {
            get
            {
                return m_Precision;
            }
        }

        private Byte m_Scale;
        public Byte Scale
        {
            get
            {
                return m_Scale;
            }
        }

        private ColumnTypes m_Type;
        public ColumnTypes ColumnType
        {
            get
            {
                return m_Type;
            }
        }

        private Type m_SystemType;
        public Type SystemType
        {
            get
            {
                return m_SystemType;
            }
        }

        private TypeCode systemTypeCode;
        public TypeCode SystemTypeCode
        {
            get { return systemTypeCode; }
        }

        private DbType m_DbType;
        public DbType DbType
        {
            get
            {
                return m_DbType;
            }
        }

        /// <summary>
        /// True only for DbDouble and DbInteger. DbByte columns and bigint columns, which are
        /// DbObject, do not count as numeric.
        /// </summary>
        public Boolean IsNumeric
        {
            get
            {
                return m_Type == ColumnTypes.DbDouble || m_Type == ColumnTypes.DbInteger;
            }
        }

        /// <summary>
        /// True for DbObject, which covers bigint and any type code the constructor's switch does
        /// not list.
        /// </summary>
        public Boolean DirtyFieldType
        {
            get
            {
                return m_Type == ColumnTypes.DbObject;
            }
        }

        private bool isAutoIncremental;
        public bool IsAutoIncremental
        {
            get { return isAutoIncremental; }
        }

        bool hasDefault;
        public bool HasDefault
        {
            get { return hasDefault; }
        }

        string defaultValue;
        public string DefaultValue
        {
            get { return defaultValue; }
        }

        // --------------------------------------
        // Constructors
        // --------------------------------------

        internal DbColumn(DataRow RowSchema, Int32 ColumnIndex, DbTableInfo._ColumnInfos columnDefaults)
        {
            this.m_Index = ColumnIndex;
            this.m_Name = RowSchema["ColumnName"] as String;
            this.m_Size = (int)RowSchema["ColumnSize"];
            m_Precision = Convert.ToByte(RowSchema["NumericPrecision"]);
            m_Scale = Convert.ToByte(RowSchema["NumericScale"]);
            isAutoIncremental = (bool)RowSchema["IsAutoIncrement"];
            this.m_SystemType = RowSchema["DataType"] as Type;
            // Type.GetTypeCode returns TypeCode.Empty for a null type, which falls through to the
            // default case.
            systemTypeCode = Type.GetTypeCode(m_SystemType);
            switch (systemTypeCode)
            {
                case TypeCode.String:
                    // VARCHAR, CHAR, NVARCHAR, NCHAR....
                    string datatype = RowSchema["DataTypeName"].ToString();
                    // Starts as String, so a type name matching none of the four below, such as
                    // text or ntext, stays DbType.String. The comparisons are ordinal and
                    // case-sensitive, so only the lower-case names match.
                    m_DbType = DbType.String;
                    if (String.Equals(datatype, "varchar"))
                    {
                        m_DbType = DbType.AnsiString;
                    }
                    else if (String.Equals(datatype, "char"))
                    {
                        m_DbType = DbType.AnsiStringFixedLength;
                    }
                    else if (String.Equals(datatype, "nvarchar"))
                    {
                        m_DbType = DbType.String;
                    }
                    else if (String.Equals(datatype, "nchar"))
                    {
                        m_DbType = DbType.StringFixedLength;
                    }
                    m_Type = ColumnTypes.DbString;
                    break;
                case TypeCode.Int16:
                    m_Type = ColumnTypes.DbInteger;
                    m_DbType = DbType.Int16;
                    break;
                case TypeCode.Int32:
                    m_Type = ColumnTypes.DbInteger;
                    m_DbType = DbType.Int32;
                    break;
                case TypeCode.Decimal:
                    m_Type = ColumnTypes.DbDouble;
                    m_DbType = DbType.Decimal;
                    break;
                case TypeCode.Double:
                    m_Type = ColumnTypes.DbDouble;
                    m_DbType = DbType.Double;
                    break;
                case TypeCode.Single:
                    m_Type = ColumnTypes.DbDouble;
                    m_DbType = DbType.Single;
                    break;
                case TypeCode.DateTime:
                    m_Type = ColumnTypes.DbDateTime;
                    m_DbType = DbType.DateTime;
                    break;
                case TypeCode.Boolean:
                    m_Type = ColumnTypes.DbBoolean;
                    m_DbType = DbType.Boolean;
                    break;
                case TypeCode.Object: // Byte[]
                    m_Type = ColumnTypes.DbBinary;
                    m_DbType = DbType.Binary;
                    break;
                case TypeCode.Byte:
                    m_Type = ColumnTypes.DbByte;
                    m_DbType = DbType.Byte;
                    break;
                // DbInteger holds 32 bits, so a bigint keeps its whole value as an object but is
                // sent as a bigint parameter.
                case TypeCode.Int64:
                    m_Type = ColumnTypes.DbObject;
                    m_DbType = DbType.Int64;
                    break;
                default:
                    m_Type = ColumnTypes.DbObject;
                    m_DbType = DbType.Object;
                    break;
            }
            // Looks up defaults by column name. With no lookup table, or no entry for the name,
            // the column has no default and DefaultValue is String.Empty.
            DbTableInfo._ColumnInfo columnInfo = columnDefaults == null ? null : columnDefaults[m_Name];
            if (columnInfo != null)
            {
                this.hasDefault = columnInfo.HasDefault;
                this.defaultValue = columnInfo.DefaultValue;
            }
            else
            {
                this.hasDefault = false;
                this.defaultValue = String.Empty;
            }
        }

        // --------------------------------------
        // Methods
        // --------------------------------------

        public void WriteToDataTable(DataTable table)
        {
            // Adds a column with this name and .NET type. DataTable throws if a column of that
            // name already exists.
            table.Columns.Add(m_Name, m_SystemType);
        }

        override public String ToString()
        {
            return m_Name;
        }
    }
}
