// Part of the SQL Server stand-in (stubs/SqlServer): a connection to a "server", which is a folder
// on this machine, and one of its databases, kept as <folder>/<name>.db in SQLite. One open
// connection is one session with its own SQLite connection, so its #temp tables end when it closes.
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Unlike SqlClient's builder, which throws ArgumentException for a keyword it does not know
    /// and checks the values its setters take, this one accepts any key and stores values
    /// unchecked.
    /// </summary>
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string Get(string key)
        {
            object value;
            return TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        public string DataSource { get { return Get("Data Source"); } set { this["Data Source"] = value; } }
        public string InitialCatalog { get { return Get("Initial Catalog"); } set { this["Initial Catalog"] = value; } }
        /// <summary>
        /// This property and the ones below it are set-only here, while SqlClient's builder can
        /// also read them back.
        /// </summary>
        public string UserID { set { this["User ID"] = value; } }
        public string Password { set { this["Password"] = value; } }
        public int PacketSize { set { this["Packet Size"] = value; } }
        public bool PersistSecurityInfo { set { this["Persist Security Info"] = value; } }
        public string ApplicationName { set { this["Application Name"] = value; } }
        public int ConnectTimeout { set { this["Connect Timeout"] = value; } }
        public string WorkstationID { set { this["Workstation ID"] = value; } }
    }

    public sealed class SqlConnection : DbConnection
    {
        private string m_ConnectionString;
        private SqliteConnection m_Sqlite;

        public SqlConnection() { }

        public SqlConnection(string connectionString)
        {
            m_ConnectionString = connectionString;
        }

        internal SqliteConnection Sqlite { get { return m_Sqlite; } }
        internal SqlTransaction ActiveTransaction { get; set; }

        /// <summary>The folder that stands for the server.</summary>
        internal string ServerFolder { get { return new SqlConnectionStringBuilder(m_ConnectionString).DataSource; } }

        public override string ConnectionString
        {
            get { return m_ConnectionString; }
            set { m_ConnectionString = value; }
        }

        public override string Database { get { return new SqlConnectionStringBuilder(m_ConnectionString).InitialCatalog; } }
        public override string DataSource { get { return ServerFolder; } }
        /// <summary>
        /// This value is fixed and is given even while the connection is closed. SqlClient throws
        /// InvalidOperationException for a closed connection and otherwise reports the server's own
        /// version.
        /// </summary>
        public override string ServerVersion { get { return TSqlBatch.ProductVersion; } }
        public override ConnectionState State { get { return m_Sqlite == null ? ConnectionState.Closed : ConnectionState.Open; } }

        public override void ChangeDatabase(string databaseName)
        {
            // SqlClient switches the open session to another database, but this stub always
            // refuses with NotSupportedException.
            throw new NotSupportedException();
        }

        public override void Open()
        {
            if (m_Sqlite != null)
                throw new InvalidOperationException("The connection was not closed.");
            string folder = ServerFolder;
            // With no Initial Catalog, SqlClient connects to the login's default database, but
            // here the open fails with error 4060.
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(Database))
                throw new SqlException(4060, "Cannot open database \"" + Database + "\" requested by the login. The login failed.");
            Directory.CreateDirectory(folder);
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = Path.Combine(folder, Database + ".db");
            builder.Pooling = false;
            SqliteConnection sqlite = new SqliteConnection(builder.ConnectionString);
            try
            {
                sqlite.Open();
                TSqlBatch.SetupSession(sqlite);
            }
            catch (SqliteException e)
            {
                sqlite.Dispose();
                throw TSqlBatch.ToSqlException(e, null);
            }
            m_Sqlite = sqlite;
        }

        public override void Close()
        {
            if (m_Sqlite != null)
            {
                if (ActiveTransaction != null)
                    ActiveTransaction.Rollback();
                m_Sqlite.Dispose();
                m_Sqlite = null;
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (m_Sqlite == null)
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection.");
            if (ActiveTransaction != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            ActiveTransaction = new SqlTransaction(this, m_Sqlite.BeginTransaction(isolationLevel, true), isolationLevel);
            return ActiveTransaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand(null, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private SqlConnection m_Connection;
        private readonly IsolationLevel m_IsolationLevel;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction sqlite, IsolationLevel isolationLevel)
        {
            m_Connection = connection;
            Sqlite = sqlite;
            m_IsolationLevel = isolationLevel;
        }

        internal SqliteTransaction Sqlite { get; private set; }

        protected override DbConnection DbConnection { get { return m_Connection; } }
        public override IsolationLevel IsolationLevel { get { return m_IsolationLevel; } }

        public override void Commit()
        {
            End(true);
        }

        public override void Rollback()
        {
            End(false);
        }

        private void End(bool commit)
        {
            if (m_Connection == null)
                throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            try
            {
                if (commit) Sqlite.Commit(); else Sqlite.Rollback();
            }
            catch (SqliteException e)
            {
                throw TSqlBatch.ToSqlException(e, null);
            }
            finally
            {
                Sqlite.Dispose();
                m_Connection.ActiveTransaction = null;
                m_Connection = null;
            }
        }
    }
}
