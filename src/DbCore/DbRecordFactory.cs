namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>This is a factory class for creating a DbRecord and a corresponding 
	/// DbRecordSet.</summary>
	public abstract class DbRecordFactory
	{
		/// <summary>
		/// Every query this factory builds runs through this connection, and CreateEmptyRecordset
		/// reads the table's column layout from its database.
		/// </summary>
		protected DbCoreConnection m_DbCoreConnection;

		protected string m_Schema;
		protected string m_TableName;
		protected DbTableType m_TableType;
		/// <summary>
		/// Starts at -1 in the constructor, so GetIdentityColumns falls back to the primary key
		/// columns that the database reports for this table.
		/// </summary>
		protected int m_IdentityColumn;
		/// <summary>
		/// Kept sorted and free of duplicates by SetColumnFlag. Null counts as an empty set.
		/// </summary>
		protected int[] m_PreloadedColumns;
		/// <summary>
		/// Kept in the same form as the preloaded columns: sorted, no duplicates, and null means
		/// empty.
		/// </summary>
		protected int[] m_NotifiedColumns;
		protected string[] m_Columns;
		protected bool	m_SelectMax;

		private static DbJoinTypeEnum DEFAULT_DBJOINTYPE = DbJoinTypeEnum.IncludeAllSpecifiedColumns;

		public static DbJoinTypeEnum TranslateDefaultDbJoinType(DbJoinTypeEnum valueToTranslate)
		{
			// Default is mapped to IncludeAllSpecifiedColumns here. Every other value passes
			// through unchanged.
			return valueToTranslate == DbJoinTypeEnum.Default ? DEFAULT_DBJOINTYPE : valueToTranslate;
		}

		#region Public properties

		/// <summary>Zero based number of the column/field that is 
		/// the identity/primary key of the corresponding table. -1 
		/// means no identity column. 
		/// </summary>
		public int IdentityColumn
		{
			get { return m_IdentityColumn; }
		}

		internal int[] PreloadedColumns
		{
			get { return m_PreloadedColumns; }
			set { m_PreloadedColumns = value; }
		}

		/// <summary>Name of database schema, such as hgcwork or hgcsave.</summary>
		public string Schema
		{
			get { return m_Schema; }
			set { m_Schema = value; }
		}

		/// <summary>Name of table. This name should have ohuts (brackets) eg [po2000]</summary>
		public string TableName
		{
			get { return m_TableName; }
			set { m_TableName = value; }
		}
		

		/// <summary>Returns the schema and table name (with hooks). Example: [hgcsave].[po2000]. 
		/// This can be used directly in a sqlselect.</summary>
		public string SchemaTableName
		{
			// Brackets are added around both parts, so Schema and TableName must be set without
			// brackets of their own, or the result gets doubled brackets.
			get { return "[" + m_Schema + "].[" + m_TableName + "]"; }
		}
		

		/// <summary>Type of the table - table, view or view with indexes.</summary>
		public DbTableType TableType
		{
			get { return m_TableType; }
		}

		/// <summary>Array of the names of thecolumns/fields of the corresponding table.</summary>
		public string[] Columns
		{
			get { return m_Columns; }
		}

		public DbCoreConnection DbCoreConnection
		{
			get { return m_DbCoreConnection; }
			set { m_DbCoreConnection = value; }
		}

		internal int[] NotifiedColumns
		{
			get { return m_NotifiedColumns; }
			set { m_NotifiedColumns = value; }
		}

		/// <summary>
		/// Use select max (or some other method) to select unique ids. 
		/// Used with Identity columns only
		/// </summary>
		public bool SelectMax
		{
			get { return m_SelectMax; }
			set { m_SelectMax = value; }
		}
	
		#endregion

		/// <summary>
		/// Creates a DbRecordFactory. This should only be done be a DbRecordFactoryProvider.
		/// </summary>
		/// <param name="DbCoreConnection">The corresponding connection.</param>
		public DbRecordFactory(DbCoreConnection DbCoreConnection)
		{
			m_DbCoreConnection = DbCoreConnection;
			// -1 means no single identity column. Primary key columns from the table info are used
			// in its place.
			m_IdentityColumn = DbConsts.NO_ID;
			m_TableType = DbTableType.Table;
			m_SelectMax = true;
			// Runs after the defaults above are set, so an override sees IdentityColumn as -1, the
			// table type as Table and SelectMax as true.
			FinalConstruct();
		}

		/// <summary>
		/// Creates a DbRecordFactory with a specific connection.
		/// This should only be done be a DbRecordFactoryProvider.
		/// </summary>
		/// <param name="DataConnection">The connection where the record will be created.</param>
		/// <remarks>This constructor is provided for compatability.</remarks>
		public DbRecordFactory(DataConnection DataConnection) : this(DataConnection.DbCoreConnection)
		{

		}

		/// <summary>
		/// Builds one SQL expression that identifies a row, for use as the paging key. One key
		/// column gives schema.table.col. Two columns give Convert(VARCHAR, a)+'@'+Convert(VARCHAR,
		/// b), so a key of 12 and 7 reads "12@7".
		/// </summary>
		internal string GetIdentityKeySql()
		{
			int[] identityColumns = GetIdentityColumns();
			
			// Paging needs a row key, so a table with neither an identity column nor a primary key
			// is rejected here.
			if (identityColumns.Length == 0)
			{
				throw new DbCoreException("För att använda pageing måste det finnas en primary key");
			}

			System.Text.StringBuilder str = new System.Text.StringBuilder();

			for (int i = 0; i < identityColumns.Length; i++)
			{
				// A single key column keeps its native type. With several columns, each is
				// converted to VARCHAR so that '+' joins strings and does not add numbers.
				string idn = identityColumns.Length == 1 ? string.Format("{0}.{1}",SchemaTableName,Columns[identityColumns[i]]) : string.Format("Convert(VARCHAR, {0}.{1})",SchemaTableName,Columns[identityColumns[i]]);
				str.Append(idn);

				if (i < identityColumns.Length - 1)
					str.Append("+'@'+");
			}
			
			return str.ToString();
			
		}

		private bool ContainsColumn(int column,int[] columns)
		{
			if (columns != null)
				foreach (int val in columns)
					if (val == column)
						return true;

			return false;
		}
			
		/// <summary>
		/// Adds column to the set when value is true, or removes it when false. The array is
		/// replaced by Array.Resize, which is why it is passed by ref. Adding a column that is
		/// already present, or removing one that is absent, leaves the array unchanged.
		/// </summary>
		private void SetColumnFlag(int column,ref int[] columns,bool value)
		{
			int dl = columns != null ? columns.Length : 0;

			for (int i = 0; i < dl; i++)
			{
				if (columns[i] == column)
				{
					if (!value)
					{
						// Shifts the later entries down one place so that the removed slot is
						// overwritten before the array is shrunk.
						for (int j = i + 1; j < dl; j++)
							columns[j - 1] = columns[j];
						System.Array.Resize(ref columns, dl - 1);
					}
					return;
				}
			}

			if (!value)
				return;

			System.Array.Resize(ref columns, dl + 1);
			columns[dl] = column;

			// Keeps the set sorted after the new entry has been appended at the end.
			System.Array.Sort(columns);
		}

		#region Abstract methods

		/// <summary>
		/// Creates a new DbRecord.
		/// </summary>
		/// <param name="recordset">The DbRecordset to create the DbRecord into.</param>
		/// <returns>A DbRecord of the type for the columns.</returns>
		//<gen>abstract:eb5de077-a0b5-451d-9bb3-0501289c882f</gen>
		public abstract DbRecord CreateDbRecord(DbRecordset recordset);
		//<endgen>:eb5de077-a0b5-451d-9bb3-0501289c882f

		/// <summary>
		/// Creates a new DbRecord.
		/// </summary>
		/// <param name="recordset">The DbRecordset to create the DbRecord into.</param>
		/// <param name="rec">The IDataRecord to create the DbRecord from.</param>
		/// <param name="loadedColumns">BitArray of the loaded columns.</param>
		/// <returns>A DbRecord from the provided IDataRecord.</returns>
		//<gen>abstract:5ee0da0c-0367-4b04-9e8b-9cdfda663821</gen>
		public abstract DbRecord CreateDbRecord(DbRecordset recordset, System.Data.IDataRecord rec, System.Collections.BitArray loadedColumns);
		//<endgen>:5ee0da0c-0367-4b04-9e8b-9cdfda663821

		/// <summary>
		/// Creates a new DbRecordset from a list of conditions.
		/// </summary>
		/// <param name="recordFactory">Normally this should be "this".</param>
		/// <param name="conditions">Conditions</param>
		/// <param name="orderBy">OrderBy columns</param>
		/// <returns>A typed DbRecordset.</returns>
		//<gen>abstract:24a57f71-6e04-4e07-8e98-4c0b2a6486bf</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, object[] conditions, object[] orderBy);
		//<endgen>:24a57f71-6e04-4e07-8e98-4c0b2a6486bf

		/// <summary>
		/// Creates a new DbRecordset from an SQL statement
		/// </summary>
		/// <param name="recordFactory">Normally this should be "this".</param>
		/// <param name="sqlStatement">A DbSqlStatement where all parameters has been replaced.</param>
		/// <param name="existingDataConnection">An existing DataConnection. If null then a new one will be created.</param>
		/// <returns>A typed DbRecordset.</returns>
		//<gen>abstract:d0d37c63-4134-4683-8391-70507c405e0b</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, DbSqlStatement sqlStatement, DataConnection existingDataConnection);
		//<endgen>:d0d37c63-4134-4683-8391-70507c405e0b

		/// <summary>
		/// Creates a new DbRecordset from a list of conditions.
		/// </summary>
		/// <param name="recordFactory">Normally this should be "this".</param>
		/// <param name="conditions">Conditions</param>
		/// <param name="orderBy">OrderBy columns</param>
		/// <returns>A typed DbRecordset.</returns>
		//<gen>abstract:c3f84d63-f624-4b81-889f-016efbe30308</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, CVal[] conditions, OBVal[] orderBy);
		//<endgen>:c3f84d63-f624-4b81-889f-016efbe30308

		/// <summary>
		/// Creates a new DbRecordSet from a list of conditions and an order by column.
		/// </summary>
		/// <param name="recordFactory">Normally this should be "this".</param>
		/// <param name="whereSql">The where clause. This should not be an SQL injectable string.</param>
		/// <param name="orderBy">The OrderBy clause. This should not be an SQL Injectable string.</param> 
		/// <returns>A typed DbRecordset</returns>
		//<gen>abstract:d2fb9b80-e509-4177-b188-63d8ea71ef6a</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, string whereSql, string orderBy);
		//<endgen>:d2fb9b80-e509-4177-b188-63d8ea71ef6a

		/// <summary>
		/// Creates an empty recordset of the specified type.
		/// </summary>
		/// <param name="recordFactory">Normally this should be "this"</param>
		/// <param name="emptyFlags">Flags indicating how the empty recordset will be perceived.</param>
		/// <returns>An empty recordset of the specified type.</returns>
		//<gen>abstract:2c55e20f-f5ca-4bfb-8e70-f13f063d5080</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, DbRecordset.CreateEmptyFlags emptyFlags);
		//<endgen>:2c55e20f-f5ca-4bfb-8e70-f13f063d5080

		/// <summary>
		/// Creates a new DbRecordSet from a list of conditions and an order by column.
		/// </summary>
		/// <param name="recordFactory">Normally this should be "this".</param>
		/// <param name="whereSql">The where clause. This should not be an SQL injectable string.</param>
		/// <param name="orderBy">The OrderBy clause. This should not be an SQL Injectable string.</param>
		/// <param name="prms">Parameters to use in the where clause. These are SQL injection safe.</param>
		/// <returns>A typed DbRecordSet.</returns>
		//<gen>abstract:4f3fb8e6-18fd-4028-9c0c-05d2ce1f8977</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, string whereSql, string orderBy, params DbParam[] prms);
		//<endgen>:4f3fb8e6-18fd-4028-9c0c-05d2ce1f8977

		//<gen>abstract:4396f038-e440-4203-b8bf-bfc76b7ec89a</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int PageNumber, int PageSize, string WhereSQL, string OrderBySQL, params DbParam[] Params);
		//<endgen>:4396f038-e440-4203-b8bf-bfc76b7ec89a

		//<gen>abstract:41795f5c-6fbe-415e-a64a-f5d28eda818a</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int[] Columns, string FreeSQL, params DbParam[] Params);
		//<endgen>:41795f5c-6fbe-415e-a64a-f5d28eda818a

		//<gen>abstract:29ea126f-cce8-4da9-9a69-72eef546afc2</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int[] Columns, string FreeSQL, string OrderBy, DbParam[] Params);
		//<endgen>:29ea126f-cce8-4da9-9a69-72eef546afc2

		//<gen>abstract:438442a1-c9b9-490a-ac87-f11f6f1c4e44</gen>
		public abstract DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBySQL, params DbParam[] Params);
		//<endgen>:438442a1-c9b9-490a-ac87-f11f6f1c4e44
		/// <summary>
		/// Clones the DbRecordFactory with a new connection for the corresponding DbRecordFactoryProvider
		/// </summary>
		/// <param name="connection">The new connection to for the DbRecordFactory.</param>
		/// <returns>A new DbRecordFactory.</returns>
		//<gen>abstract:a06cb9ed-8ada-45c6-b0e2-ff0e066224c7</gen>
		public abstract DbRecordFactory CreateCopy(DbCoreConnection connection);
		//<endgen>:a06cb9ed-8ada-45c6-b0e2-ff0e066224c7

		#endregion

		//<gen>virtual:d1aa0476-f1d5-462a-b644-5ce75d19bd69</gen>
		public virtual int[] GetIdentityColumns()
		{
			// An explicitly set identity column takes precedence over the primary key from the
			// database's table info.
			if (m_IdentityColumn != DbConsts.NO_ID)
				return new int[] { m_IdentityColumn };
			else
				return m_DbCoreConnection.DbDatabase.TableInfos[this].PrimaryKeyColumns;
		}
		//<endgen>:d1aa0476-f1d5-462a-b644-5ce75d19bd69

		protected virtual void FinalConstruct()
		{
		}

		/// <summary>
		/// The factory's own extra condition on what it selects; none in the base.
		/// </summary>
		public virtual string BeforeSelect_AddCondition()
		{
			return string.Empty;
		}

		/// <summary>
		/// Loads a DbRecordset from an array of Conditions.
		/// </summary>
		/// <param name="Conditions">An array of conditions. A condition consists of a columnnumber,
		/// comparation operator (=,>=, &lt;= &lt;>) and a column.</param>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadConditional(CVal[] Conditions)
		{
			return LoadConditional (Conditions, null);
		}

		/// <summary>
		/// Loads a DbRecordset from a free SQL statement.
		/// </summary>
		/// <param name="SqlStatement">DbSqlStatement instance</param>
		/// <returns>A strongly types DbRecordSet with the fulfilled statement.</returns>
		public DbRecordset LoadRecordset(DbSqlStatement SqlStatement)
		{
			return CreateDbRecordset(this, SqlStatement, null);
		}

		/// <summary>
		/// Loads a DbRecordset from an array of Conditions and an array of OrderBy columns.
		/// </summary>
		/// <param name="Conditions">An array of conditions. A condition consists of a columnnumber,
		/// comparation operator (=,>=, &lt;= &lt;>) and a column.</param>
		/// <param name="OrderBy">An array of OrderBy columns. The column consists of a columnnumber and 
		/// sortorder.</param>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadConditional(CVal[] Conditions, OBVal[] OrderBy)
		{
			return CreateDbRecordset(this, Conditions, OrderBy);
		}

		/// <summary>
		/// Creates an empty SqlRecordset representing one or more empty SqlRecords of this
		/// DbRecordFactory.
		/// </summary>
		/// <returns>Empty recordset.</returns>
		public DbRecordset CreateEmptyRecordset()
		{
			
			// IgnoreQuery gives a recordset without a query. It is given its connection and
			// columns afterwards, in the two steps that follow.
			var dbrecordset = CreateDbRecordset(this, DbRecordset.CreateEmptyFlags.IgnoreQuery);
			dbrecordset.SetRecordFactory(this);
			// The columns come from the table info of this factory's database, so no rows need to
			// be read.
			dbrecordset.SetColumnInfo(m_DbCoreConnection.DbDatabase.TableInfos[this].Columns);
			return dbrecordset;
		}

		/// <summary>
		/// Unlike the overload without parameters, the recordset is bound to RecordFactory and
		/// given the caller's Columns. Its concrete type still comes from this factory.
		/// </summary>
		public DbRecordset CreateEmptyRecordset(DbRecordFactory RecordFactory, DbColumns Columns)
		{
			var dbrecordset = CreateDbRecordset(this, DbRecordset.CreateEmptyFlags.IgnoreQuery);
			dbrecordset.SetRecordFactory(RecordFactory);
			dbrecordset.SetColumnInfo(Columns);
			return dbrecordset;
		}

		//<gen>macro:e1912798-624b-4c0a-a38d-64200e0c53d3</gen>
		public int GetPageCount(string TableJoin, string FreeSQL, int PageSize, params DbParam[] parameters)
		{
			int cnt = GetCount(TableJoin, FreeSQL, PageSize, parameters);
			// Rounds up: 25 rows with PageSize 10 gives 2 + 1 = 3 pages. A PageSize of 0 throws a
			// divide-by-zero exception. When the count query returns nothing, int.MinValue flows
			// through this arithmetic.
			return cnt / PageSize + (cnt % PageSize > 0 ? 1 : 0);
		}
		//<endgen>:e1912798-624b-4c0a-a38d-64200e0c53d3

		private DbSqlQuery CreateCountQuery(string tableJoin, DbJoinTypeEnum joinType, string freeSql,  params DbParam[] parameters)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// {COLUMNS} is replaced before {TABLEJOIN} and {TABLE}. A placeholder inside tableJoin
			// is therefore still replaced afterwards.
			sb.Append(freeSql.Replace("{COLUMNS}", "count(*)"));
			sb = sb.Replace("{TABLEJOIN}", tableJoin);
			sb = sb.Replace("{TABLE}", SchemaTableName);
			return new DbSqlQuery(sb.ToString(), parameters);
		}

		private int ExecuteScalarAsInt(DbSqlQuery query)
		{
			using (DataConnection connection = DbCoreConnection.GetPersistentDataConnection())
			using (System.Data.IDbCommand cmd = connection.CreateNewCommand())
			{
				query.SetupCommand(cmd);
				object val = cmd.ExecuteScalar();
				if (val != null)
					return System.Convert.ToInt32(val);
				// int.MinValue is the sentinel for "no value returned". GetRowIndex tests for
				// exactly this value.
				return int.MinValue;
			}
		}

		//<gen>macro:cc707ef4-abd0-4f3d-a99b-02ec5c34f0fb</gen>
		public int GetCount(string TableJoin, DbJoinTypeEnum joinType, string FreeSQL, int PageSize, params DbParam[] parameters)
		{
			DbSqlQuery dbSqlQuery = CreateCountQuery(TableJoin, joinType, FreeSQL, parameters);
			return ExecuteScalarAsInt(dbSqlQuery);
		}
		//<endgen>:cc707ef4-abd0-4f3d-a99b-02ec5c34f0fb
		//<gen>macro:92c5735b-adee-42b4-9499-2d8f5f848874</gen>
		public int GetCount(string TableJoin, string FreeSQL, int PageSize, params DbParam[] parameters)
		{
			DbSqlQuery dbSqlQuery = CreateCountQuery(TableJoin, DbJoinTypeEnum.Default, FreeSQL, parameters);
			return ExecuteScalarAsInt(dbSqlQuery);
		}
		//<endgen>:92c5735b-adee-42b4-9499-2d8f5f848874
		//<gen>macro:901bbfc1-4302-4b7c-a98f-83fdc4c163ce</gen>
		public int GetCount(string sWhere, params DbParam[] parameters)
		{
			DbSqlQuery sql = new DbSqlQuery("select count(*) from " + SchemaTableName + (string.IsNullOrEmpty(sWhere) ? string.Empty : " where " + sWhere), parameters);
			return ExecuteScalarAsInt(sql);
		}
		//<endgen>:901bbfc1-4302-4b7c-a98f-83fdc4c163ce
		//<gen>macro:db51c09d-d665-4f92-812e-2cc37b15a809</gen>
		public int GetCount()
		{
			DbSqlQuery sql = new DbSqlQuery("select count(*) from " + SchemaTableName);
			return ExecuteScalarAsInt(sql);
		}
		//<endgen>:db51c09d-d665-4f92-812e-2cc37b15a809

		//<gen>macro:d6c54ca2-32ea-4e04-aed1-8e2ae4d4e740</gen>
		public int Delete(string sWhere,params DbParam[] parameters)
		{
			// A null or empty sWhere leaves out the where clause, so every row in the table is
			// deleted.
			// Returns the number of rows deleted.
			return DbCoreConnection.ExecSQL("delete from " + SchemaTableName + (string.IsNullOrEmpty(sWhere) ? string.Empty : " where " +  sWhere), false, parameters);
		}
		//<endgen>:d6c54ca2-32ea-4e04-aed1-8e2ae4d4e740

		//<gen>macro:09546786-54f9-4bb8-84af-7b66db2a5c17</gen>
		public int Delete()
		{
			// Deletes every row in the table.
			return Delete(string.Empty);
		}
		//<endgen>:09546786-54f9-4bb8-84af-7b66db2a5c17

		private int FindRowIndex(DbSqlQuery query,object[] keyValues)
		{
			using (DataConnection connection = DbCoreConnection.GetPersistentDataConnection())
			using (System.Data.IDbCommand cmd = connection.CreateNewCommand())
			{
				query.SetupCommand(cmd);
				int rowindex = 0;
				using (System.Data.IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						bool eq = true;
						
						for (int i = 0; i < keyValues.Length; i++)
						{
							// Each reader value is compared through ToString, so keyValues must
							// hold strings. Any other type never equals the string and never
							// matches.
							if (!keyValues[i].Equals(reader[i].ToString()))
							{
								eq = false;
								break;
							}
						}

						if (eq) return rowindex;

						rowindex++;
					}
				}
				return int.MinValue;
			}
		}


		/// <summary>
		/// Returns the zero-based position of the row with keyValues within the paged result.
		/// Throws when the key is empty or no row matches.
		/// </summary>
		internal int GetRowIndex(string sourceSql, DbJoinTypeEnum joinType, string freeSql, string orderBy, int pageSize, object[] keyValues, params DbParam[] parameters)
		{
			if (keyValues == null || keyValues.Length == 0)
				throw new System.Exception("The key has no value");
	
			IPageingProvider provider = DbPageingProviderFactory.ProviderFor(DbCoreConnection.DbDatabase.Version);
			// The first "where" found in sourceSql, ignoring case, is taken as the start of the
			// filter. A match at position 0 is ignored.
			int iIdx = sourceSql.IndexOf("where", System.StringComparison.InvariantCultureIgnoreCase);
			string sNativeWhere = string.Empty;
			if (iIdx > 0)
				sNativeWhere = sourceSql.Substring(iIdx + "where".Length);

			provider.InitializeProvider(this, pageSize, null, string.Empty, joinType, freeSql, GetIdentityKeySql(), sNativeWhere, orderBy, parameters);
			DbSqlQuery sql = provider.GetIndexFindQuery(keyValues);
			int idx;
			if (provider.SupportsDirectIndexFinding)
			{
				idx = ExecuteScalarAsInt(sql);
				if (idx == int.MinValue)
					throw new DbCoreException("No such row_number exists");
				// The provider's row number starts at 1, so it is moved to a zero-based index to
				// match FindRowIndex.
				idx--;
			}
			else
			{
				idx = FindRowIndex(sql, keyValues);
			}

			// Both branches reach this point with int.MinValue when no row was found. The direct
			// branch has already thrown in that case.
			if (idx != int.MinValue)
				return idx;

			throw new DbCoreException("No such row_number exists");
		}

		/// <summary>
		/// Loads all records/rows from the corresponding table.Can be dangerous on large tables.
		/// </summary>
		/// <returns></returns>
		public virtual DbRecordset LoadRecordset(int[] Columns, string FreeSQL, params DbParam[] Params)
		{
			return CreateDbRecordset(this, Columns, FreeSQL, Params);
		}

		protected object LoadRecordset(int[] Columns, string FreeSQL, string OrderBy, DbParam[] Params)
		{
			return CreateDbRecordset(this, Columns, FreeSQL, OrderBy, Params);
		}

		/// <summary>
		/// Load all records according to pageindex and size of page  
		/// </summary>
		/// <param name="PageNumber">Number of the page index 1-n</param>
		/// <param name="PageSize">Size of the page</param>
		/// <returns>a recordset</returns>
		public DbRecordset LoadRecordset(int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBySQL, params DbParam[] Params)
		{
			return CreateDbRecordset(this, PageNumber, PageSize, Columns, joinType, TableJoin, FreeSQL, OrderBySQL, Params);
		}
		/// <summary>
		/// Load all records according to free where and and based on the page index and page size 
		/// </summary>
		/// <param name="PageNumber">Number of the page index 1-n</param>
		/// <param name="PageSize">Size of the page</param>
		/// <returns>a recordset</returns>
		public DbRecordset LoadRecordset(int PageNumber,int PageSize,string WhereSQL,string OrderBySQL,params DbParam[] Params)
		{
			return CreateDbRecordset(this, PageNumber, PageSize, WhereSQL, OrderBySQL, Params);
		}

		/// <summary>
		/// Loads a DbRecordset from sql data. 
		/// </summary>
		/// <param name="WhereSql">An SQL string in sql format. Ie Namn='Hubert'</param>
		/// <param name="OrderBy">An SQL string in sql format. Ie number desc</param>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadRecordset(string WhereSql,string OrderBy,params DbParam[] Prms)
		{
			return CreateDbRecordset(this, WhereSql, OrderBy, Prms);
		}

		/// <summary>
		/// Loads a DbRecordset from sql data. The where clause should not be an SQL Injection-unsafe string.
		/// </summary>
		/// <param name="WhereSql">An SQL string in sql format. Ie Namn='Hubert'</param>
		/// <param name="OrderBy">An SQL string in sql format. Ie number desc</param>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadRecordset(string WhereSql, string OrderBy)
		{
			return LoadRecordset(WhereSql,OrderBy,null);
		}
		
		/// <summary>
		/// Loads a DbRecordset from sql data. 
		/// </summary>
		/// <param name="WhereSql">An SQL string in sql format. Ie Namn='Hubert'</param>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadRecordset(string WhereSql, params DbParam[] Prms)
		{
			return LoadRecordset(WhereSql, "", Prms);
		}

		/// <summary>
		/// Loads a DbRecordset from sql data. The where clause should not be an SQL Injection-unsafe string.
		/// </summary>
		/// <param name="WhereSql">An SQL string in sql format. Ie Namn='Hubert'</param>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadRecordset(string WhereSql)
		{
			return LoadRecordset(WhereSql, (DbParam[])null);
		}
		/// <summary>
		/// Loads a DbRecordset from sql data. 
		/// </summary>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadRecordset(params DbParam[] Prms)
		{
			return LoadRecordset("", Prms);
		}

		/// <summary>
		/// Loads a DbRecordset from sql data.
		/// </summary>
		/// <returns>A strongly typed DbRecordSet with the records that fulfills the
		/// used conditions.</returns>
		public DbRecordset LoadRecordset()
		{
			return LoadRecordset((DbParam[])null);
		}

		//for backwards comp.
		public bool GetNotifiedColumn(int Index)
		{
			return ContainsColumn(Index,m_NotifiedColumns);
		}

		public void SetPreloadedColumn(int Index,bool value)
		{
			SetColumnFlag(Index, ref m_PreloadedColumns, value);
		}

		public void SetNotifiedColumn(int Index,bool value)
		{
			SetColumnFlag(Index, ref m_NotifiedColumns, value);
		}

		public bool GetPreloadedColumn(int Index)
		{
			return ContainsColumn(Index, m_PreloadedColumns);
		}
	}
}
