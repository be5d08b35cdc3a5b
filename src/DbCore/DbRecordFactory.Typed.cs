/*
 * Puts strongly typed wrappers over the untyped record factory, so callers get TDbRecordset back
 * instead of DbRecordset. Each Load method forwards to the base method of the same name and casts
 * with "as", so if a subclass's CreateDbRecordset returns another recordset type the caller gets
 * null rather than an exception. Some overloads first fill in defaults and forward to a sibling
 * overload before reaching the base: a null parameter array, DbJoinTypeEnum.Default, or the
 * factory's SchemaTableName. The GetPager overloads build an SQLPager around this factory and the
 * query pieces, taking a page size but no page number.
 */
namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>This is a factory class for creating a DbRecord and a corresponding 
	/// DbRecordSet.</summary>
	public abstract class DbRecordFactory<TDbRecordset, TDbRecord> : DbRecordFactory where TDbRecordset : DbRecordset<TDbRecord> where TDbRecord : DbRecord
	{


		#region Abstract methods

		/// <summary>
		/// Creates a new DbRecord.
		/// </summary>
		/// <param name="recordset">The DbRecordset to create the DbRecord into.</param>
		/// <returns>A DbRecord of the type for the columns.</returns>
		//<gen>abstract:e3f2231b-0078-45d0-b598-4e7cf887cb96</gen>
		public abstract override DbRecord CreateDbRecord(DbRecordset recordset);
		//<endgen>:e3f2231b-0078-45d0-b598-4e7cf887cb96

		/// <summary>
		/// Creates a new DbRecord.
		/// </summary>
		/// <param name="recordset">The DbRecordset to create the DbRecord into.</param>
		/// <param name="rec">The IDataRecord to create the DbRecord from.</param>
		/// <param name="loadedColumns">BitArray of the loaded columns.</param>
		/// <returns>A DbRecord from the provided IDataRecord.</returns>
		//<gen>abstract:582ce41c-1564-44a9-801b-72c67b22b1ec</gen>
		public abstract override DbRecord CreateDbRecord(DbRecordset recordset, System.Data.IDataRecord rec, System.Collections.BitArray loadedColumns);
		//<endgen>:582ce41c-1564-44a9-801b-72c67b22b1ec
		//<gen>abstract:9d982a1e-23fc-4a0e-8627-5e171ab0c215</gen>
		#endregion

		//<gen>macro:9d982a1e-23fc-4a0e-8627-5e171ab0c215</gen>
		public DbRecordFactory(DbCoreConnection DbCoreConnection)
			: base(DbCoreConnection)
		{
		}

		/// <summary>
		/// Both constructors reach the base constructor taking a DbCoreConnection. That constructor
		/// sets the defaults (no identity column, table type Table, SelectMax true) and calls
		/// FinalConstruct, so FinalConstruct runs before any subclass constructor body.
		/// </summary>
		public DbRecordFactory(DataConnection DataConnection)
			: base(DataConnection)
		{
		}
		//newmethods
		//<gen>macro:e1c10f96-f8d3-4f5a-a8a2-27c1e91e2e92</gen>
		public TDbRecordset LoadRecordset(string WhereSql, params DbParam[] Params)
			//<endgen>:e1c10f96-f8d3-4f5a-a8a2-27c1e91e2e92
		{
			// The base turns this into LoadRecordset(WhereSql, "", Params), so no order-by is
			// given.
			return base.LoadRecordset(WhereSql, Params) as TDbRecordset;
		}

		//<gen>macro:a4757f72-210b-4fd3-a2a2-fa8b19a0a851</gen>
		public TDbRecordset LoadRecordset(params DbParam[] Params)
			//<endgen>:a4757f72-210b-4fd3-a2a2-fa8b19a0a851
		{
			// The base passes an empty where string and an empty order-by to CreateDbRecordset.
			return base.LoadRecordset(Params) as TDbRecordset;
		}

		//<gen>macro:e7fd323d-efe3-44ab-be67-ca01b380f3ab</gen>
		public TDbRecordset LoadRecordset(string WhereSql, string OrderBy, params DbParam[] Params)
			//<endgen>:e7fd323d-efe3-44ab-be67-ca01b380f3ab
		{
			return base.LoadRecordset(WhereSql, OrderBy, Params) as TDbRecordset;
		}

		//<gen>macro:2b741687-d233-4596-beb9-a3bf1a141d8f</gen>
		public TDbRecordset LoadConditional(CVal[] Conditions, OBVal[] OrderBy)
			//<endgen>:2b741687-d233-4596-beb9-a3bf1a141d8f
		{
			// The base forwards the conditions and order-by unchanged to CreateDbRecordset.
			return base.LoadConditional(Conditions, OrderBy) as TDbRecordset;
		}

		//<gen>macro:af056c81-bac4-4c65-9fb5-d26fca5a1213</gen>
		public TDbRecordset LoadConditional(CVal[] Conditions)
			//<endgen>:af056c81-bac4-4c65-9fb5-d26fca5a1213
		{
			// The base supplies a null OrderBy array.
			return base.LoadConditional(Conditions) as TDbRecordset;
		}

		//<gen>macro:c14d0632-81ce-4949-b948-ac22d3b306a4</gen>
		public TDbRecordset LoadRecordset(DbSqlStatement SqlStatement)
			//<endgen>:c14d0632-81ce-4949-b948-ac22d3b306a4
		{
			// The base passes a null existing DataConnection, which the factory documents as
			// meaning a new one is created.
			return base.LoadRecordset(SqlStatement) as TDbRecordset;
		}
		
		//<gen>macro:223b4131-5a2b-4478-94ee-1328c0fdec3e</gen>
		public TDbRecordset LoadRecordset()
			//<endgen>:223b4131-5a2b-4478-94ee-1328c0fdec3e
		{
			// The base resolves this to CreateDbRecordset(this, "", "", null).
			return base.LoadRecordset() as TDbRecordset;
		}

		//<gen>macro:550b52ea-d2e1-4c23-9be2-9eba68121a54</gen>
		public TDbRecordset LoadRecordset(string WhereSql)
			//<endgen>:550b52ea-d2e1-4c23-9be2-9eba68121a54
		{
			// The base picks its params overload with a null array and then adds an empty
			// order-by.
			return base.LoadRecordset(WhereSql) as TDbRecordset;
		}

		//<gen>macro:e65dfbe9-08ab-4d07-8fd1-8906aac0e418</gen>
		public TDbRecordset LoadRecordset(string WhereSql, string OrderBy)
			//<endgen>:e65dfbe9-08ab-4d07-8fd1-8906aac0e418
		{
			// The base passes a null parameter array.
			return base.LoadRecordset(WhereSql, OrderBy) as TDbRecordset;
		}

		//<gen>macro:96b36472-c49f-418f-8d5d-0f393ced5f15</gen>
		public TDbRecordset LoadRecordset(int PageNumber, int PageSize,string WhereSQL,string OrderBySQL, params DbParam[] Params)
			//<endgen>:96b36472-c49f-418f-8d5d-0f393ced5f15
		{
			// PageNumber is documented in the base as running from 1 to n.
			return base.LoadRecordset(PageNumber, PageSize, WhereSQL, OrderBySQL, Params) as TDbRecordset;
		}
		//<gen>macro:7774dbe1-abb2-4203-97a3-4f5043dec7d8</gen>
		public TDbRecordset LoadRecordset(int PageNumber, int PageSize, string WhereSQL, string OrderBySQL)
			//<endgen>:7774dbe1-abb2-4203-97a3-4f5043dec7d8
		{
			// A null literal passed to a params array binds as a null DbParam[], not as an array
			// holding one null element.
			return LoadRecordset(PageNumber, PageSize, WhereSQL, OrderBySQL, null);
		}

		//<gen>macro:7e60654b-164f-4fa7-98f8-9897d40b30a7</gen>
		public TDbRecordset LoadRecordset(int PageNumber, int PageSize, int[] Columns,string TableJoin, string FreeSQL, string OrderBySQL, params DbParam[] Params)
			//<endgen>:7e60654b-164f-4fa7-98f8-9897d40b30a7
		{
			// TranslateDefaultDbJoinType maps Default to IncludeAllSpecifiedColumns.
			return LoadRecordset(PageNumber, PageSize, Columns, DbJoinTypeEnum.Default, TableJoin, FreeSQL, OrderBySQL, Params);
		}

		//<gen>macro:54352a3f-5472-4b85-a40a-e6b2eb53609d</gen>
		public TDbRecordset LoadRecordset(int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBySQL, params DbParam[] Params)
			//<endgen>:54352a3f-5472-4b85-a40a-e6b2eb53609d
		{
			// This is the end point of the column-based paging chain; the base hands all eight
			// values to CreateDbRecordset.
			return base.LoadRecordset(PageNumber, PageSize, Columns, joinType, TableJoin, FreeSQL, OrderBySQL, Params) as TDbRecordset;
		}
		//<gen>macro:4cf018cc-ba5d-465e-95cd-b6d6fcfd839b</gen>
		public TDbRecordset LoadRecordset(int PageNumber, int PageSize, int[] Columns, string FreeSQL, string OrderBySQL, params DbParam[] Params)
			//<endgen>:4cf018cc-ba5d-465e-95cd-b6d6fcfd839b
		{
			// The factory's own table becomes the TableJoin; for example, schema "s" and table "t"
			// give "[s].[t]".
			return LoadRecordset(PageNumber, PageSize, Columns, SchemaTableName, FreeSQL, OrderBySQL, Params);
		}

		//<gen>macro:3944fcfe-d234-47d7-9f0b-9b2be25e427c</gen>
		public TDbRecordset LoadRecordset(int[] Columns, string FreeSQL, params DbParam[] Params)
			//<endgen>:3944fcfe-d234-47d7-9f0b-9b2be25e427c
		{
			// The base method is virtual, so a subclass override changes what this wrapper
			// returns.
			return base.LoadRecordset(Columns, FreeSQL, Params) as TDbRecordset;
		}

		//<gen>macro:fabba72b-528a-4da7-9a3f-f4309ea1d73e</gen>
		public TDbRecordset CreateEmptyRecordset()
			//<endgen>:fabba72b-528a-4da7-9a3f-f4309ea1d73e
		{
			// The base creates the recordset with IgnoreQuery and attaches this factory and the
			// column info it finds for this factory on the connection.
			return base.CreateEmptyRecordset() as TDbRecordset;
		}

		/// <summary>
		/// The joinType is passed to the pager unchanged, and the pager gets this factory as its
		/// source.
		/// </summary>
		public SQLPager<TDbRecordset, TDbRecord> GetPager(int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBy, params DbParam[] Parameters)
		{
			return new SQLPager<TDbRecordset, TDbRecord>(this, Columns, joinType, TableJoin, FreeSQL, OrderBy, PageSize, Parameters);
		}

		/// <summary>
		/// This overload passes no TableJoin.
		/// </summary>
		public SQLPager<TDbRecordset, TDbRecord> GetPager(int PageSize, int[] Columns, DbJoinTypeEnum joinType, string FreeSQL, string OrderBy, params DbParam[] Parameters)
		{
			return new SQLPager<TDbRecordset, TDbRecord >(this, Columns, joinType, FreeSQL, OrderBy, PageSize, Parameters);
		}

		/// <summary>
		/// Fills in DbJoinTypeEnum.Default and forwards to the overload that takes a join type.
		/// </summary>
		public SQLPager<TDbRecordset, TDbRecord> GetPager(int PageSize, int[] Columns, string TableJoin, string FreeSQL, string OrderBy, params DbParam[] Parameters)
		{
			return GetPager(PageSize, Columns, DbJoinTypeEnum.Default, TableJoin, FreeSQL, OrderBy, Parameters);
		}

		/// <summary>
		/// Like the overload above, this fills in the default join type, but it gives no TableJoin.
		/// </summary>
		public SQLPager<TDbRecordset, TDbRecord> GetPager(int PageSize, int[] Columns, string FreeSQL, string OrderBy, params DbParam[] Parameters)
		{
			return GetPager(PageSize, Columns, DbJoinTypeEnum.Default, FreeSQL, OrderBy, Parameters);
		}
	}
}
