/*
 * Gives callers one object for a database. It creates a DbDatabase, adds it to
 * DbDatabases.Databases and owns a DataConnectionManager. Each data method asks the manager for a
 * DataConnection, forwards the call and disposes the connection in a using block; inside an
 * ambient transaction the manager returns the same connection each time. Table, view and procedure
 * metadata are fetched from the database on first use and then cached. CVal and OBVal pair a
 * column index with a value or a sort order, and DbParamCollection is a parameter list that
 * converts to a DbParam array.
 */
using System;
using System.Data;
using System.Collections.Generic;

using Cydemex.TalroZa.Tools;
using Cydemex.TalroZa.Tools.Settings;

namespace Cydemex.TalroZa.Server.DbCore
{
    
    public class DbCoreConnection : IDisposable
    {
        /// <summary>
        /// ConnectionGuid and AliasTicket read and write the same field, so setting one changes the
        /// other.
        /// </summary>
        public Guid ConnectionGuid
        {
            get { return ticket; }
            set { ticket = value; }
        }

        public Guid AliasTicket
        {
            get { return ticket; }
            set { ticket = value; }
        }

        /// <summary>
        /// Stays Guid.Empty unless the alias-ticket constructor, a caller or Clone sets it.
        /// </summary>
        private Guid ticket = Guid.Empty;

        private DataConnectionManager dataConnectionManager;
        
        private DbDatabase database;
        public DbDatabase DbDatabase
        {
            get { return database; }
        }

        private DbTableInfos tableInfos;
        public DbTableInfos TableInfos
        {
            get
            {
                // Cached on first read, so later reads return the same reference without asking
                // the database again. ViewInfos and ProcedureInfos follow the same pattern.
                if (tableInfos == null)
                    tableInfos = database.TableInfos;
                return tableInfos;
            }
        }

        private DbTableInfos viewInfos;
        public DbTableInfos ViewInfos
        {
            get
            {
                if (viewInfos == null)
                    viewInfos = database.ViewInfos;
                return viewInfos;
            }
        }

        private DbProcedureInfos procedureInfos;

        public DbProcedureInfos ProcedureInfos
        {
            get
            {
                if( procedureInfos == null )
                {
                    procedureInfos = database.ProcedureInfos;
                }
                return procedureInfos;
            }
        }

        // --------------------------------------
        // Methods
        // --------------------------------------

        public void Close()
        {
            dataConnectionManager.Close();
        }

        // --------------------------------------
        // Constructors
        // --------------------------------------

        public DbCoreConnection(string ServerName, string DatabaseName, string UserName, string Password, EnumAktivtSystem AktivtSystem)
        {
            // Every constructor registers its database in DbDatabases.Databases, so each new
            // connection, clones included, adds an entry.
            this.database = new DbDatabase(ServerName, DatabaseName, UserName, Password);
            DbDatabases.Databases.Add(this.database);
            this.dataConnectionManager = new DataConnectionManager(this, AktivtSystem);
        }

        /// <summary>
        /// Used by Clone. The command timeout is set through the object initializer, which runs
        /// after the manager's constructor has applied the 120-second default.
        /// </summary>
        private DbCoreConnection(string ServerName, string DatabaseName, string UserName, string Password, EnumAktivtSystem AktivtSystem, int lopNrAnv, int connectionTimeout, int commandTimeout)
        {
            this.database = new DbDatabase(ServerName, DatabaseName, UserName, Password, connectionTimeout);
            DbDatabases.Databases.Add(this.database);
            this.dataConnectionManager = new DataConnectionManager(this, AktivtSystem, lopNrAnv) { CommandTimeout = commandTimeout };
        }

        /// <summary>
        /// Uses the TalroZa system. A null commandTimeout becomes 120 in the manager, while the
        /// connection timeout goes to DbDatabase as given.
        /// </summary>
        public DbCoreConnection(string ServerName, string DatabaseName, string UserName, string Password, int? connectionTimeout, int? commandTimeout)
        {
            database = new DbDatabase(ServerName, DatabaseName, UserName, Password, connectionTimeout);
            DbDatabases.Databases.Add(this.database);
            this.dataConnectionManager = new DataConnectionManager(this, EnumAktivtSystem.aktivtSystemTalroZa, commandTimeout);
        }

        public DbCoreConnection(string ServerName, string DatabaseName, string UserName, string Password) : this(ServerName, DatabaseName, UserName, Password, EnumAktivtSystem.aktivtSystemTalroZa)
        {
        }

        /// <summary>
        /// Chains to the TalroZa constructor and then stores the ticket, which also sets
        /// ConnectionGuid.
        /// </summary>
        public DbCoreConnection(string ServerName, string DatabaseName, string UserName, string Password, Guid AliasTicket) : this(ServerName, DatabaseName, UserName, Password, EnumAktivtSystem.aktivtSystemTalroZa)
        {
            ticket = AliasTicket;
        }

        // --------------------------------------
        // Data access
        // --------------------------------------

        public DbRecordset GetRecordset(string Sql, bool RequireLogging, params DbParam[] parameters)
        {
            // The DataConnection is disposed when the using block ends, right after this call
            // produces its result. Every data method below follows the same pattern.
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.GetRecordset(Sql, RequireLogging, parameters);
            }
        }
        
        
        public DbRecordset GetRecordset(String Sql, Boolean RequireLogging)
        {
            // Passes null as the params array, so the data connection receives a null parameters
            // array rather than an empty one.
            return GetRecordset(Sql, RequireLogging, null);
        }

        public DbRecordset GetRecordset(String Sql, DbRecordFactory RecordFactory, Boolean RequireLogging, params DbParam[] parameters)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.GetRecordset(Sql, RecordFactory, RequireLogging, parameters);
            }
        }

        public DbRecordset GetRecordset(String Sql, DbRecordFactory RecordFactory, Boolean RequireLogging)
        {
            return GetRecordset(Sql, RecordFactory, RequireLogging, null);
        }

        public DbRecordset GetRecordset(DbSqlStatement SqlStatement, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.GetRecordset(SqlStatement, RequireLogging);
            }
        }

        public DbRecordset GetRecordset(DbSqlStatement SqlStatement, DbRecordFactory RecordFactory, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.GetRecordset(SqlStatement, RecordFactory, RequireLogging);
            }
        }

        /// <summary>
        /// Tables are searched before views, so a view that shares a table's name is not returned.
        /// </summary>
        public DbTableInfo GetTableInfo(String TableName)
        {
            DbTableInfo result = this.TableInfos[TableName];
            if (result == null)
            {
                result = this.ViewInfos[TableName];
            }

            return result;

        }

        public Int32 ExecSQL(String Sql, Boolean RequireLogging, params DbParam[] Params)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.ExecSQL(Sql, RequireLogging, Params);
            }
        }

        public Int32 ExecSQL(String Sql, Boolean RequireLogging)
        {
            return ExecSQL(Sql, RequireLogging, null);
        }

        public Object ExecSQL(DbSqlStatement SqlStatement, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.ExecSQL(SqlStatement, RequireLogging);
            }
        }

        public Int32 ExecStoredProc(String ProcedureName, ref Object[] parameters, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.RunStoredProcedure(ProcedureName, ref parameters, RequireLogging);
            }
        }

        public void ExecStoredProcDbParams(String ProcedureName, DbParam[] parameters, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                dataConnection.RunStoredProcedure(ProcedureName, parameters, RequireLogging);
            }
        }

        public void Fill(String sql, String name, DataSet dataset, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                dataConnection.Fill(sql, name, dataset, RequireLogging);
            }
        }


        public void Fill(String sql, DataTable dataTable, Boolean RequireLogging)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                dataConnection.Fill(sql, dataTable, RequireLogging, null);
            }
        }

        public void Fill(String sql, DataTable dataTable, Boolean RequireLogging, params DbParam[] Params) {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                dataConnection.Fill(sql, dataTable, RequireLogging, Params);
            }
        }

        public object ExecuteScalar(String Sql, Boolean RequireLogging, params DbParam[] Parameters)
        {
            using (var dataConnection = dataConnectionManager.GetDataConnection())
            {
                return dataConnection.ExecuteScalar(Sql, RequireLogging, Parameters);
            }
        }

        public Int32 ExecuteReader( String cmd, ReadRowDelegate RowReader, Boolean RequireLogging )
        {
            // Passes a null Parameters array to the overload below.
            return ExecuteReader(cmd, RowReader, RequireLogging, null);
        }

        public Int32 ExecuteReader( String cmd, ReadRowDelegate RowReader, Boolean RequireLogging, params DbParam[] Parameters )
        {
            using( var dataConnection = dataConnectionManager.GetDataConnection() )
            {
                // The command comes from the same DataConnection it runs on and is disposed before
                // that connection.
                using( IDbCommand command = dataConnection.CreateNewCommand() )
                {
                    command.CommandText = cmd;
                    return dataConnection.ExecuteReader(command, RowReader, RequireLogging, Parameters);
                }
            }
        }

        /// <summary>
        /// The clone copies server, credentials, system, user, guid and the command and
        /// connection timeouts.
        /// </summary>
        public DbCoreConnection Clone()
        {
            return new DbCoreConnection(database.ServerName, database.DatabaseName, database.UserName, database.Password, dataConnectionManager.AktivtSystem, this.LoginInfo.LopNrAnv, database.ConnectionTimeout, dataConnectionManager.CommandTimeout) { ConnectionGuid = ConnectionGuid };
        }

        internal DataConnectionManager GetDataConnectionManager()
        {
            return dataConnectionManager;
        }

        /// <summary>
        /// Not wrapped in using, so the caller gets the DataConnection and decides when to dispose
        /// it. Inside a transaction it is the same instance the other methods use.
        /// </summary>
        public DataConnection GetPersistentDataConnection()
        {
            return dataConnectionManager.GetDataConnection();        
        }

        public void RegisterAnvID(int AnvID)
        {
            // LoginInfo comes back as the manager's own object, so this changes the user number
            // the manager holds, and later Clone calls copy the new number.
            dataConnectionManager.LoginInfo.LopNrAnv = AnvID;
        }

        public RegisteredLoginInfo LoginInfo {
            get{
                return dataConnectionManager.LoginInfo;
            }
        }

        // -----------------------------
        // IDisposable
        // -----------------------------

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs only on an explicit Dispose. The finalizer passes false, so it only sets the
        /// flag. Once disposed is set, repeat calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }
                disposed = true;
            }
        }

        ~DbCoreConnection()
        {
            // Any exception is swallowed so that the finalizer never throws.
            try
            {
                this.Dispose(false);
            }
            catch
            {
            }
        }

        #endregion

        #region disposed logic

        private bool disposed = false;

        #endregion

        public void ReloadStatus()
        {
            // Calls Initialize on this connection's DbDatabase.
            DbDatabase.Initialize();
        }

    }

    // --------------------------------------
    // Struct for column index and value pairs
    // --------------------------------------

    public struct CVal
    {
        public int index;
        public object value;

        public CVal(int anIndex, object aValue)
        {
            index = anIndex;
            value = aValue;
        }

        /// <summary>
        /// Accepts anything Convert.ToInt32 can turn into an int: "3" gives 3, 2.5 rounds to 2 and
        /// null gives 0. Any failure, such as "abc", is rethrown as DbCoreException.
        /// </summary>
        public CVal(object anIndex, object aValue)
        {
            try
            {
                index = Convert.ToInt32(anIndex);
            }
            catch
            {
                throw new DbCoreException("Column index must be an Integer.");
            }
            value = aValue;
        }

    }

    // --------------------------------------
    // Struct for order by column and enum value pairs
    // --------------------------------------

    public struct OBVal
    {
        public int index;
        public OBEnum value;

        public OBVal(object anIndex, object aValue)
        {
            try
            {
                index = Convert.ToInt32(anIndex);
            }
            catch
            {
                throw new DbCoreException("Column index must be an Integer.");
            }
            try
            {
                // An unboxing cast, which succeeds only for a boxed OBEnum or a boxed value of its
                // underlying type. Anything else, null included, becomes a DbCoreException.
                value = (OBEnum)aValue;
            }
            catch
            {
                throw new DbCoreException("Value must be an OrderByEnum.");
            }
        }

        public OBVal(int anIndex, OBEnum aValue)
        {
            index = anIndex;
            value = aValue;
        }
        /// <summary>
        /// Both one-argument forms sort ascending.
        /// </summary>
        public OBVal(object anIndex)
            : this(anIndex, OBEnum.adcAsc)
        {

        }

        public OBVal(int anIndex)
            : this(anIndex, OBEnum.adcAsc)
        {

        }
    }

    public class DbParamCollection : List<DbParam>
    {
        public DbParamCollection() { }
        public DbParamCollection(IEnumerable<DbParam> collection) : base(collection) {}
        public DbParamCollection(int capacity) : base(capacity) {}

        public void Add(string parametername, ColumnTypes type, Object value)
        {
           base.Add(new DbParam(parametername, type, value));
        }

        public bool Contains(string parameterName)
        {
            return Exists(current => string.Compare(current.ParameterName, parameterName, true) == 0);
        }

        /// <summary>
        /// Makes a snapshot with ToArray, so the collection can be passed where a DbParam[] or
        /// params DbParam[] is expected. Later Adds do not reach an array that was already handed
        /// out.
        /// </summary>
        public static implicit operator DbParam[](DbParamCollection collection)
        {
            return collection.ToArray();
        }
    }
}
