namespace Cydemex.TalroZa.Server.DbCore
{

	/// <summary>Factory class for creating History database records.</summary>
	public abstract class DbHistoryRecordFactory : DbRecordFactory<DbHistoryRecordset, DbHistoryRecord>
	{
		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordFactory class.
		/// This should only be created by a DbRecordFactoryProvider.
		/// </summary>
		/// <param name="DbCoreConnection">The connection to use.</param>
		public DbHistoryRecordFactory(DbCoreConnection DbCoreConnection) 
			: base (DbCoreConnection)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the DbHistoryRecordFactory class.
		/// This should only be created by a DbRecordFactoryProvider.
		/// </summary>
		/// <param name="DataConnection">The connection to use.</param>
		public DbHistoryRecordFactory(DataConnection DataConnection)
			: base(DataConnection)
		{
		}

		#region Public methods

		/// <summary>
		/// Creates a new DbHistoryRecord.
		/// </summary>
		/// <param name="recordset">The DbRecordset to create the DbHistoryRecord into.</param>
		/// <param name="rec">The IDataRecord to create the DbHistoryRecord from.</param>
		/// <param name="loadedColumns">BitArray of the loaded columns.</param>
		/// <returns>A DbHistoryRecord from the provided IDataRecord.</returns>
		//<gen>macro:34499c46-5c87-4cf9-99b6-ceeac486c685</gen>
		public override DbRecord CreateDbRecord(DbRecordset recordset, System.Data.IDataRecord rec, System.Collections.BitArray loadedColumns)
			//<endgen>:34499c46-5c87-4cf9-99b6-ceeac486c685
		{
			// Each record produced by this factory is a DbHistoryRecord, filled from the current
			// data row.
			return new DbHistoryRecord(recordset, rec, loadedColumns);
		}

		/// <summary>
		/// Creates a new DbHistoryRecord.
		/// </summary>
		/// <param name="recordset">The DbRecordset to create the DbHistoryRecord into.</param>
		/// <returns>A DbHistoryRecord of the type for the columns.</returns>
		//<gen>macro:9294a248-0b7d-4c04-8bf8-79a7fd486bb8</gen>
		public override DbRecord CreateDbRecord(DbRecordset recordset)
			//<endgen>:9294a248-0b7d-4c04-8bf8-79a7fd486bb8
		{
			return new DbHistoryRecord(recordset);
		}
		//<gen>macro:9ef927a9-8f6e-43c9-8eea-5fdbd8f80892</gen>
		/// <summary>
		/// Creates a new DbHistoryRecordset from a list of conditions.
		/// </summary>
		/// <param name="conditions">Conditions.</param>
		/// <param name="orderBy">OrderBy columns.</param>
		/// <returns>A strongly typed DbHistoryRecordset.</returns>
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, object[] conditions, object[] orderBy)
		//<endgen>:9ef927a9-8f6e-43c9-8eea-5fdbd8f80892
		{
			// Every history recordset is created with RequireLogging set to true. The same holds
			// for all overloads in this class.
			return new DbHistoryRecordset(recordFactory, conditions, orderBy, true);
		}

		//<gen>macro:81a7d214-decb-428d-b61f-3ce82e993f57</gen>
		/// <summary>
		/// Creates a new DbHistoryRecordset from an SQL statement
		/// </summary>
		/// <param name="sqlStatement">A DbSqlStatement where all parameters has been replaced.</param>
		/// <param name="existingDataConnection">An existing DataConnection. If null then a new one will be created.</param>
		/// <returns>A strongly typed DbHistoryRecordset.</returns>
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, DbSqlStatement sqlStatement, DataConnection existingDataConnection)
			//<endgen>:81a7d214-decb-428d-b61f-3ce82e993f57
		{
			return new DbHistoryRecordset(recordFactory, sqlStatement, existingDataConnection, true);
		}

		//<gen>macro:3b1a2ff3-fda9-4c1d-8e0b-7cd64dbfa200</gen>
		/// <summary>
		/// Creates a new DbHistoryRecordset from a list of conditions.
		/// </summary>
		/// <param name="conditions">Conditions.</param>
		/// <param name="orderBy">OrderBy columns.</param>
		/// <returns>A strongly typed DbHistoryRecordset.</returns>
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, CVal[] conditions, OBVal[] orderBy)
			//<endgen>:3b1a2ff3-fda9-4c1d-8e0b-7cd64dbfa200
		{
			return new DbHistoryRecordset(recordFactory, conditions, orderBy, true);
		}
		//<gen>newline:3b1a2ff3-fda9-4c1d-8e0b-7cd64dbfa200
		//<gen>macro:21652505-7807-4041-bf9d-cf0aa077b734</gen>
		/// <summary>
		/// Creates a new DbHistoryRecordset from a list of conditions.
		/// </summary>
		/// <param name="whereSql">The where clause. This should not be an SQL injectable string.</param>
		/// <param name="orderBy">The OrderBy clause. This should not be an SQL Injectable string.</param>
		/// <returns>A strongly typed DbHistoryRecordset.</returns>
		//<endgen>:21652505-7807-4041-bf9d-cf0aa077b734
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, string whereSql, string orderBy)
		{
			return new DbHistoryRecordset(recordFactory, whereSql, orderBy, true);
		}
		//<gen>newline:21652505-7807-4041-bf9d-cf0aa077b734
		//<gen>macro:49ee7efe-37df-49bf-b829-dbe7b06bb2f2</gen>
		/// <summary>
		/// Creates an empty strongly typed DbHistoryRecordset.
		/// </summary>
		/// <param name="emptyFlags">Flags indicating how the empty recordset will be perceived.</param>
		/// <returns>An empty DbHistoryRecordset.</returns>
		//<endgen>:49ee7efe-37df-49bf-b829-dbe7b06bb2f2
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, DbRecordset.CreateEmptyFlags emptyFlags)
		{
			// The connection and columns are set afterwards by the base class's
			// CreateEmptyRecordset.
			return new DbHistoryRecordset(recordFactory, emptyFlags, true);
		}
	
		//<gen>macro:cb2c1617-44ef-4f12-b00e-ed7f35a251c2</gen>
		/// <summary>
		/// Creates a new DbHistoryRecordset from a list of conditions.
		/// </summary>
		/// <param name="whereSql">The where clause. This should not be an SQL injectable string.</param>
		/// <param name="orderBy">The OrderBy clause. This should not be an SQL Injectable string.</param>
		/// <param name="prms">Parameters to use in the where clause. These are SQL injection safe.</param>
		/// <returns>A strongly typed DbHistoryRecordset.</returns>
		//<endgen>:cb2c1617-44ef-4f12-b00e-ed7f35a251c2
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, string whereSql, string orderBy, params DbParam[] prms)
		{
			return new DbHistoryRecordset(recordFactory, whereSql, orderBy, prms, true);
		}

		//<gen>macro:4274181b-5009-4705-a9d5-3128c1ac555e</gen>
		public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int PageNumber, int PageSize,string whereSql, string orderBy, params DbParam[] prms)
			//<endgen>:4274181b-5009-4705-a9d5-3128c1ac555e
		{
			return new DbHistoryRecordset(recordFactory, PageNumber, PageSize, whereSql, orderBy, prms, true);
		}
		#endregion	
	}
}
