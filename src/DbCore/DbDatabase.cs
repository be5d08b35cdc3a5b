/*
 * Connects to one SQL Server database and checks it before use. The constructor stores the
 * credentials and builds a first connection string with the default Version90. Initialize then
 * reads the server's product version, rebuilds the connection string for the detected version,
 * verifies the compatibility level and reads whether any history column is marked as logged.
 * Table, view and procedure metadata collections are created on first access and cached for the
 * life of the object. ListDatabases opens its own connection on each call and returns every
 * database name on the server.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Specialized;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
    public class DbDatabase
    {
        public enum ServerVersion
        {
            VersionUnknown,
            Version80,
            Version90,
            Version100,
            Version110
        }

        string m_connectionString;

        DbTableInfos m_Tables;

        DbTableInfos m_Views;

        DbProcedureInfos m_Procedures;

        string m_ServerName;

        string m_DatabaseName;

        string m_UserName;
        string m_Password;

        int m_connectionTimeout;

        /// <summary>
        /// Only used to build the connection string in the constructor. GetSQLServerVersion
        /// replaces it with the detected version, or with VersionUnknown when the product version
        /// string matches none of the known prefixes.
        /// </summary>
        ServerVersion m_Version = ServerVersion.Version90; // Default

        /// <summary>
        /// Set by IsPendingLogActive during Initialize. It stays false when the history table does
        /// not exist.
        /// </summary>
        bool m_LoggingActivated = false;

        public DbDatabase(string ServerName, string DatabaseName, string UserName, string Password, int? connectionTimeout)
        {
            m_ServerName = ServerName;
            m_DatabaseName = DatabaseName;
            m_UserName = UserName;
            m_Password = Password;
            // A null timeout falls back to DataConnectionManager.DefaultConnectionTimeout, so
            // passing null gives the same value as the four-argument constructor.
            m_connectionTimeout = connectionTimeout ?? DataConnectionManager.DefaultConnectionTimeout;
            // The string must exist before Initialize, because every check there opens a
            // connection with it. GenerateConnectionString is virtual, so an override runs here
            // before any derived constructor body has set its own fields.
            m_connectionString = GenerateConnectionString(m_Version);
            Initialize();
        }

        public DbDatabase(string ServerName, string DatabaseName, string UserName, string Password)
            :this(ServerName, DatabaseName, UserName, Password, DataConnectionManager.DefaultConnectionTimeout)
        {}

        public string ServerName
        {
            get { return m_ServerName; }
        }

        public string DatabaseName
        {
            get { return m_DatabaseName; }
        }

        public string UserName
        {
            get { return m_UserName; }
        }

        public string Password
        {
            get { return m_Password; }
        }

        internal int ConnectionTimeout
        {
            get { return m_connectionTimeout; }
        }

        public ServerVersion Version
        {
            get { return m_Version; }
        }

        public string ConnectionString
        {
            get { return m_connectionString; }
        }

        /// <summary>
        /// Created on first read and reused afterwards. The instance receives this database and
        /// DbTableType.Table, while ViewInfos builds a separate instance for DbTableType.View.
        /// </summary>
        public DbTableInfos TableInfos
        {
            get
            {
                if (m_Tables == null)
                    m_Tables = new DbTableInfos(this, DbTableType.Table);
                return m_Tables;
            }
        }

        public DbTableInfos ViewInfos
        {
            get
            {
                if (m_Views == null)
                    m_Views = new DbTableInfos(this, DbTableType.View);
                return m_Views;
            }
        }

        public DbProcedureInfos ProcedureInfos
        {
            get
            {
                if (m_Procedures == null)
                    m_Procedures = new DbProcedureInfos(this);
                return m_Procedures;
            }
        }

        /// <summary>
        /// The -1 and the timeout are passed unchanged to
        /// DataConnectionManager.BuildConnectionString. Overriding this changes the string used by
        /// every later connection, including the ones opened in Initialize.
        /// </summary>
        protected virtual string GenerateConnectionString(ServerVersion version)
        {
            return DataConnectionManager.BuildConnectionString(m_ServerName, m_DatabaseName, m_UserName, m_Password, -1, version, m_connectionTimeout);
        }

        private void CheckCompatibilityLevel()
        {
            using (var sc = new TransactionScope(TransactionScopeOption.Suppress))
            using (IDbConnection connection = DataConnectionManager.ConstructConnection(m_connectionString))
            {
                connection.Open();
                using (IDbCommand cmd = connection.CreateCommand())
                {
                    // Returns a value only when BA_DB_VERSION exists and holds a row with
                    // LOP_NR_VERSION 2010.2. Otherwise the script selects null.
                    cmd.CommandText = "if object_id('BA_DB_VERSION') is not null begin select LOP_NR_VERSION from BA_DB_VERSION where LOP_NR_VERSION=2010.2 end else begin select null end";
                    object isFoddDb = cmd.ExecuteScalar();
                    // ExecuteScalar gives null for no row and DBNull.Value for the selected null,
                    // and both skip the compatibility check entirely.
                    if (isFoddDb == null || isFoddDb == System.DBNull.Value)
                        return;
                }
                using (IDbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "select CAST(cmptlevel as int) from master..sysdatabases where name = @dbname";
                    IDbDataParameter param = cmd.CreateParameter();
                    param.ParameterName = "@dbname";
                    param.Value = DatabaseName;
                    cmd.Parameters.Add(param);
                    // The compatibility level of the database named by DatabaseName is read from
                    // master..sysdatabases. Only level 90 passes; any other value throws a general
                    // Exception, which aborts construction.
                    int level = (int)cmd.ExecuteScalar();
                    if (level == 90)
                    {
                        return;
                    }
                    else
                    {
                        throw new Exception("Databasen är inte korrekt uppsatt. Kompatibilitetsnivån måste vara satt till 90-läge.");
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: the version query runs first because it rebuilds m_connectionString, and
        /// the compatibility and logging checks then connect with the rebuilt string. Any exception
        /// here propagates out of the constructor.
        /// </summary>
        internal void Initialize()
        {
            GetSQLServerVersion();
            CheckCompatibilityLevel();
            IsPendingLogActive();
        }

        private void GetSQLServerVersion()
        {
            using (var sc = new TransactionScope(TransactionScopeOption.Suppress))
            {
                using (IDbConnection connection = DataConnectionManager.ConstructConnection(m_connectionString))
                {
                    connection.Open();
                    using (IDbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT SERVERPROPERTY('ProductVersion') AS VERSION";
                        // The scalar is turned into text and matched by substring; for example
                        // "9.00.5000.00" contains "9.00." and yields Version90.
                        string version = DbSqlFacade.ExecuteScalarWinApiTimer(cmd).ToString();

                        // Versions 7.00 and 8.00 are written to the event log and then thrown.
                        // Otherwise 9.00 maps to Version90, both 10.0 and 10.5 map to Version100,
                        // 11.0 maps to Version110, and anything else maps to VersionUnknown.
                        if (version.Contains("7.00.") ||
                            version.Contains("8.00."))
                        {
                            Exception ex = new Exception("Databasversionen stödjs inte av CydemexServer. Konsultera den "+
                                "tekniska specifikationen för information om vilka SQL-servrar som stödjs. Den "+
                                "tekniska specifikationen finner du på TalroZa installationsskiva.");
                            Diagnostics.CydemexEventLog.EventLogWriteError(ex.Message);
                            throw ex;
                        }
                        else if (version.Contains("9.00."))
                            m_Version = ServerVersion.Version90;
                        else if (version.Contains("10.0"))
                            m_Version = ServerVersion.Version100;
                        else if (version.Contains("10.5"))
                            m_Version = ServerVersion.Version100;
                        else if (version.Contains("11.0"))
                            m_Version = ServerVersion.Version110;
                        else
                            m_Version = ServerVersion.VersionUnknown;

                        // Regenerated so that the connection string matches the detected version
                        // before any further connection is opened.
                        m_connectionString = GenerateConnectionString(m_Version);
                    }
                }
                // Complete is reached only when nothing above has thrown.
                sc.Complete();
            }
        }

        bool IsPendingLogActive()
        {
            using (IDbConnection connection = DataConnectionManager.ConstructConnection(m_connectionString))
            {
                connection.Open();
                IDbCommand cmd = connection.CreateCommand();
                // Counts history columns marked LOGGAD = 'J'. When BA_HIST_TABELL_FALT does not
                // exist the script returns 0, so logging is reported as off.
                cmd.CommandText = "if object_id('BA_HIST_TABELL_FALT') is not null select count(*) from BA_HIST_TABELL_FALT where LOGGAD = 'J' else select 0";
                // Any count above zero turns logging on. Initialize ignores the return value and
                // relies on this field instead.
                m_LoggingActivated = Convert.ToInt32(DbSqlFacade.ExecuteScalarWinApiTimer(cmd)) > 0;

                return m_LoggingActivated;
            }
        }

        public bool LoggingActivated
        {
            get { return m_LoggingActivated; }
        }

        /// <summary>
        /// Returns the names of all databases on the server
        /// </summary>
        public string[] ListDatabases()
        {
            string[] output;
            using (var sc = new TransactionScope(TransactionScopeOption.Suppress))
            {
                // Uses the overload taking this database object rather than the raw connection
                // string.
                using (IDbConnection connection = DataConnectionManager.ConstructConnection(this))
                {
                    connection.Open();
                    IDbCommand cmd = connection.CreateCommand();
                    cmd.CommandText = "select name from master.dbo.sysdatabases";
                    using(IDataReader dr = DbSqlFacade.ExecuteReaderCommandBehavior(cmd, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        // The ordinal is looked up once and reused for every row.
                        int colt = dr.GetOrdinal("name");
                        StringCollection names = new StringCollection();
                        while (dr.Read())
                            names.Add(dr.GetString(colt));

                        // Convert to string array
                        output = new string[names.Count];
                        // Copies the collected names into a plain array. A query returning no rows
                        // gives an empty array, not null.
                        for(int i = 0; i < names.Count; i++)
                            output[i] = names[i];
                    }
                }
                sc.Complete();
            }
            return output;
        }
    }
}
