namespace Cydemex.TalroZa.Server.DbCore
{
	
	/// <summary>Recordset representing many DbHistoryRecords.</summary>
	public class DbHistoryRecordset : DbRecordset<DbHistoryRecord>
	{
		//<gen>macro:999ee9b9-cbf9-42ce-b885-c5b9b89a9cdf</gen>

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="emptyFlags">Flags indicating how the Empty recordset will be perceived.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, DbRecordset.CreateEmptyFlags emptyFlags, bool RequireLogging)
			: base(RecordFactory, emptyFlags, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Conditions">Array of conditions that will be used to create the DbRecordset.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, bool RequireLogging)
			: base(RecordFactory, Conditions, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Params">Array of Parameters that will be injected into the sql string.This is used for creating the DbRecordset.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, DbParam[] Params, bool RequireLogging)
			:base(RecordFactory, RequireLogging, Params)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Conditions">Array of conditions that will be used to create the DbRecordset.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, object[] Conditions, bool RequireLogging)
			: base(RecordFactory, Conditions, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Conditions">Array of conditions that will be used to create the DbRecordset.</param>
		/// <param name="OrderBy">Array of columns to order by.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, CVal[] Conditions, OBVal[] OrderBy, bool RequireLogging)
			: base(RecordFactory, Conditions, OrderBy, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="SqlStatement">DbSqlStatement that is defined outside of this class</param>
		/// <param name="ExistingDataConnection">DataConnection to use. Can be null.</param>
		public DbHistoryRecordset(DbRecordFactory RecordFactory, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection, bool RequireLogging)
			: base(RecordFactory, SqlStatement, ExistingDataConnection, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Conditions">Array of conditions that will be used to create the DbRecordset.If a condition is specified as =? then there must be one additional parametervalue in the array for each param.</param>
		/// <param name="OrderBy">Array of columns to order by. If a condtion is specified as =? there should be one additional parameter in the array for each param.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, object[] Conditions, object[] OrderBy, bool RequireLogging)
			: base(RecordFactory, Conditions, OrderBy, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="WhereSql">The where clause in the SQL string. This should not be an SQL Injection-unsafe string.</param>
		/// <param name="OrderBy">The OrderBySQL clause in the SQL string. This should not be an SQL Injection-unsafe string.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, bool RequireLogging)
			: base(RecordFactory, WhereSql, OrderBy, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="DbCoreConnection">DataConnection that defines the database to use.</param>
		/// <param name="SqlStatement">DbSqlStatement that is defined outside of this class</param>
		/// <param name="ExistingDataConnection">DataConnection to use. Can be null.</param>
		public DbHistoryRecordset(DbCoreConnection DbCoreConnection, DbSqlStatement SqlStatement, DataConnection ExistingDataConnection, bool RequireLogging)
			: base(DbCoreConnection, SqlStatement, ExistingDataConnection, RequireLogging)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Params">Array of Parameters that will be injected into the sql string.This is used for creating the DbRecordset.</param>
		/// <param name="WhereSql">The where clause in the SQL string. This should not be an SQL Injection-unsafe string if Params is null.</param>
		/// <param name="OrderBy">The OrderBySQL clause in the SQL string. This should not be an SQL Injection-unsafe string if Params is null.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, string WhereSql, string OrderBy, DbParam[] Params, bool RequireLogging)
			:base(RecordFactory, WhereSql,OrderBy, RequireLogging, Params)
		{ 
		}

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="PageNumber">Number of the page to get.</param>
		/// <param name="PageSize">Size of the page.</param>
		/// <param name="Params">Array of Parameters that will be injected into the sql string.This is used for creating the DbRecordset.</param>
		/// <param name="WhereSql">The where clause in the SQL string. This should not be an SQL Injection-unsafe string if Params is null.</param>
		/// <param name="OrderBy">The OrderBySQL clause in the SQL string. This should not be an SQL Injection-unsafe string if Params is null.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbRecordFactory RecordFactory, int PageNumber, int PageSize, string WhereSql, string OrderBy,DbParam[] Params, bool RequireLogging)
			:base(RecordFactory, PageNumber, PageSize, WhereSql, OrderBy, RequireLogging, Params)
		{ }

		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordset class.
		/// </summary>
		/// <param name="DbCoreConnection">The coordinator that maps the database to the application.</param>
		/// <param name="RecordFactory">DbRecordFactory to create the DbRecordset from.</param>
		/// <param name="Columns">Total and complete set of columns in the corresponding table.</param>
		/// <param name="LoadedColumns">Bitarray with loaded columns, cgecked against the DbRecordFactorys PreLoadedColumns.</param>
		/// <param name="NotifiedColumns">Bitarray with notified columns, cgecked against the DbRecordFactorys NotifiedColumns.</param>
		/// <param name="RequireLogging">Flag indicating if logging should be done</param>		
		public DbHistoryRecordset(DbCoreConnection DbCoreConnection,DbRecordFactory RecordFactory, DbColumns Columns,System.Collections.BitArray LoadedColumns,System.Collections.BitArray NotifiedColumns,bool RequireLogging)
			:base(DbCoreConnection, RecordFactory, Columns,LoadedColumns,NotifiedColumns, RequireLogging)
		{ }
	
	}
}
