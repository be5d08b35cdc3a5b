// Part of the SQL Server stand-in (stubs/SqlServer): commands and their parameters. A command's
// text is a T-SQL batch, or a procedure name with CommandType.StoredProcedure; TSqlBatch runs it.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private SqlConnection m_Connection;
        private readonly SqlParameterCollection m_Parameters = new SqlParameterCollection();

        public SqlCommand() { CommandTimeout = 30; }

        public SqlCommand(string commandText, SqlConnection connection)
            : this()
        {
            CommandText = commandText;
            m_Connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlParameterCollection Parameters { get { return m_Parameters; } }

        protected override DbConnection DbConnection
        {
            get { return m_Connection; }
            set { m_Connection = (SqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return m_Parameters; } }
        /// <summary>
        /// The transaction is stored but never checked. SqlClient throws when it belongs to another
        /// connection, or when the connection has a pending transaction the command does not carry.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Cancel and Prepare do nothing here. In SqlClient, Cancel tries to stop a running command
        /// and Prepare creates a prepared statement on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlParameter();
        }

        private SqlDataReader Run(CommandBehavior behavior)
        {
            if (m_Connection == null || m_Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            return new TSqlBatch(m_Connection, CommandTimeout, behavior).Execute(this);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Run(behavior);
        }

        public override int ExecuteNonQuery()
        {
            using (SqlDataReader reader = Run(CommandBehavior.Default))
                return reader.RecordsAffected;
        }

        public override object ExecuteScalar()
        {
            using (SqlDataReader reader = Run(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        private DbType m_DbType = DbType.String;
        private bool m_DbTypeSet;

        public SqlParameter() { }

        /// <summary>The library names SqlDbType.Int only.</summary>
        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            // SqlClient's SqlParameter accepts every SqlDbType in this constructor; here any type
            // other than Int throws NotSupportedException.
            if (dbType != SqlDbType.Int)
                throw new NotSupportedException(dbType.ToString());
            ParameterName = parameterName;
            DbType = DbType.Int32;
        }

        /// <summary>True when a type was given; otherwise the value decides how it is sent.</summary>
        internal bool HasType { get { return m_DbTypeSet; } }

        public override DbType DbType
        {
            get { return m_DbType; }
            set { m_DbType = value; m_DbTypeSet = true; }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            m_DbType = DbType.String;
            m_DbTypeSet = false;
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> m_Items = new List<SqlParameter>();

        public override int Count { get { return m_Items.Count; } }
        public override object SyncRoot { get { return m_Items; } }

        public new SqlParameter this[int index] { get { return m_Items[index]; } }
        public new SqlParameter this[string name] { get { return (SqlParameter)GetParameter(name); } }

        public override int Add(object value)
        {
            m_Items.Add((SqlParameter)value);
            return m_Items.Count - 1;
        }

        public SqlParameter Add(SqlParameter value)
        {
            m_Items.Add(value);
            return value;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear() { m_Items.Clear(); }
        public override bool Contains(object value) { return m_Items.Contains((SqlParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)m_Items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return m_Items.GetEnumerator(); }
        public override int IndexOf(object value) { return m_Items.IndexOf((SqlParameter)value); }

        /// <summary>Names match with or without the leading @, in any case.</summary>
        public override int IndexOf(string parameterName)
        {
            string name = TSqlBatch.VariableName(parameterName);
            return m_Items.FindIndex(p => string.Equals(TSqlBatch.VariableName(p.ParameterName), name, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) { m_Items.Insert(index, (SqlParameter)value); }
        public override void Remove(object value) { m_Items.Remove((SqlParameter)value); }
        public override void RemoveAt(int index) { m_Items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { m_Items.RemoveAt(IndexOf(parameterName)); }

        protected override DbParameter GetParameter(int index) { return m_Items[index]; }

        protected override DbParameter GetParameter(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
                throw new IndexOutOfRangeException("An SqlParameter with ParameterName '" + parameterName + "' is not contained by this SqlParameterCollection.");
            return m_Items[index];
        }

        protected override void SetParameter(int index, DbParameter value) { m_Items[index] = (SqlParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { m_Items[IndexOf(parameterName)] = (SqlParameter)value; }
    }
}
