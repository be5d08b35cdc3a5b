// Part of the SQL Server stand-in (stubs/SqlServer): the reader over the result sets of a batch.
// TSqlBatch runs the whole batch first, so the reader walks result sets held in memory.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    /// <summary>One column of a result set, described as SQL Server describes it.</summary>
    internal sealed class ResultColumn
    {
        public string Name;
        public SqlType Type;
        public bool IsAutoIncrement;
        public bool AllowDBNull = true;
        public bool IsKey;
        public string BaseTableName;
        public string BaseColumnName;
    }

    internal sealed class ResultSet
    {
        public readonly List<ResultColumn> Columns = new List<ResultColumn>();
        public readonly List<object[]> Rows = new List<object[]>();
    }

    public sealed class SqlDataReader : DbDataReader
    {
        private readonly List<ResultSet> m_Results;
        private readonly int m_RecordsAffected;
        private readonly bool m_KeyInfo;
        private int m_Result;
        private int m_Row = -1;
        private bool m_Closed;

        internal SqlDataReader(List<ResultSet> results, int recordsAffected, bool keyInfo)
        {
            m_Results = results;
            m_RecordsAffected = recordsAffected;
            m_KeyInfo = keyInfo;
        }

        private ResultSet Current
        {
            get
            {
                if (m_Result >= m_Results.Count)
                    throw new InvalidOperationException("Invalid attempt to read when no data is present.");
                return m_Results[m_Result];
            }
        }

        private object Cell(int ordinal)
        {
            if (m_Row < 0 || m_Row >= Current.Rows.Count)
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");
            return Current.Rows[m_Row][ordinal];
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return m_Result < m_Results.Count ? Current.Columns.Count : 0; } }
        public override bool HasRows { get { return m_Result < m_Results.Count && Current.Rows.Count > 0; } }
        public override bool IsClosed { get { return m_Closed; } }
        public override int RecordsAffected { get { return m_RecordsAffected; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        /// <summary>
        /// SqlClient's Close ends reading, so later calls to Read or GetValue throw
        /// InvalidOperationException. Here Close only sets IsClosed, and the reader keeps returning
        /// data.
        /// </summary>
        public override void Close() { m_Closed = true; }

        public override bool Read()
        {
            if (m_Result >= m_Results.Count || m_Row >= Current.Rows.Count)
                return false;
            m_Row++;
            return m_Row < Current.Rows.Count;
        }

        public override bool NextResult()
        {
            if (m_Result >= m_Results.Count)
                return false;
            m_Result++;
            m_Row = -1;
            return m_Result < m_Results.Count;
        }

        public override string GetName(int ordinal) { return Current.Columns[ordinal].Name; }
        public override string GetDataTypeName(int ordinal) { return Current.Columns[ordinal].Type.Name; }
        public override Type GetFieldType(int ordinal) { return Current.Columns[ordinal].Type.ClrType; }

        public override int GetOrdinal(string name)
        {
            List<ResultColumn> columns = Current.Columns;
            int index = columns.FindIndex(c => c.Name == name);
            if (index < 0)
                index = columns.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new IndexOutOfRangeException(name);
            return index;
        }

        public override object GetValue(int ordinal) { return Cell(ordinal) ?? DBNull.Value; }
        public override bool IsDBNull(int ordinal) { return Cell(ordinal) == null; }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        private T Get<T>(int ordinal)
        {
            object value = Cell(ordinal);
            if (value == null)
                throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
            return (T)value;
        }

        public override bool GetBoolean(int ordinal) { return Get<bool>(ordinal); }
        public override byte GetByte(int ordinal) { return Get<byte>(ordinal); }
        /// <summary>
        /// SqlClient's GetChar always throws NotSupportedException, but this stub returns the first
        /// character of a string value.
        /// </summary>
        public override char GetChar(int ordinal) { return Get<string>(ordinal)[0]; }
        public override DateTime GetDateTime(int ordinal) { return Get<DateTime>(ordinal); }
        public override decimal GetDecimal(int ordinal) { return Get<decimal>(ordinal); }
        public override double GetDouble(int ordinal) { return Get<double>(ordinal); }
        public override float GetFloat(int ordinal) { return Get<float>(ordinal); }
        public override Guid GetGuid(int ordinal) { return Get<Guid>(ordinal); }
        public override short GetInt16(int ordinal) { return Get<short>(ordinal); }
        public override int GetInt32(int ordinal) { return Get<int>(ordinal); }
        public override long GetInt64(int ordinal) { return Get<long>(ordinal); }
        public override string GetString(int ordinal) { return Get<string>(ordinal); }

        /// <summary>With a null buffer this returns the length of the value.</summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = Get<byte[]>(ordinal);
            if (buffer == null)
                return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = Get<string>(ordinal);
            if (buffer == null)
                return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        public override DataTable GetSchemaTable()
        {
            if (m_Result >= m_Results.Count)
                return null;
            // SqlClient's schema table has more columns than these, such as ProviderType, IsLong
            // and IsIdentity, and can mark IsUnique true. Here IsUnique is always false.
            DataTable table = new DataTable("SchemaTable");
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("ColumnOrdinal", typeof(int));
            table.Columns.Add("ColumnSize", typeof(int));
            table.Columns.Add("NumericPrecision", typeof(short));
            table.Columns.Add("NumericScale", typeof(short));
            table.Columns.Add("IsUnique", typeof(bool));
            table.Columns.Add("IsKey", typeof(bool));
            table.Columns.Add("BaseTableName", typeof(string));
            table.Columns.Add("BaseColumnName", typeof(string));
            table.Columns.Add("DataType", typeof(Type));
            table.Columns.Add("DataTypeName", typeof(string));
            table.Columns.Add("AllowDBNull", typeof(bool));
            table.Columns.Add("IsAutoIncrement", typeof(bool));
            table.Columns.Add("IsReadOnly", typeof(bool));
            List<ResultColumn> columns = Current.Columns;
            for (int i = 0; i < columns.Count; i++)
            {
                ResultColumn c = columns[i];
                table.Rows.Add(c.Name, i, c.Type.Size, c.Type.Precision, c.Type.Scale, false, m_KeyInfo && c.IsKey,
                    (object)c.BaseTableName ?? DBNull.Value, (object)c.BaseColumnName ?? DBNull.Value,
                    c.Type.ClrType, c.Type.Name, c.AllowDBNull, c.IsAutoIncrement, c.IsAutoIncrement);
            }
            return table;
        }
    }
}
