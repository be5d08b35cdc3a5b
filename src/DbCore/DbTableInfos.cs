/*
 * Caches DbTableInfo objects for one table type, tables or views, in two separate stores. Name
 * lookups go to a dictionary that ignores case. _Create fills it one name at a time, and
 * _PreloadTableInfos fills it all at once from sp_tables_rowset; Count and Keys trigger the full
 * load. Infos built from a record factory carry that factory's column list and are kept apart in
 * _TempTableInfos, keyed by table name. All lookups and loads run under the instance lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

using Cydemex.TalroZa.Tools;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbTableInfos
	{
		private DbDatabase _Database;
		private DbTableType _TableType;
		private Dictionary<string, DbTableInfo> _TableInfos;
		private bool _Preloaded;
		private HybridDictionary _TempTableInfos;

		public DbTableInfo this[string TableName]
		{
			get
			{
				lock (this)
				{
					_Create(TableName);
					// A name the catalog does not list adds nothing, so every lookup of it queries
					// the server again, even after a preload.
					return _TableInfos.ContainsKey(TableName) ? _TableInfos[TableName] : null;
				}
			}
		}

		public DbTableInfo this[DbRecordFactory RecordFactory]
		{
			get
			{
				lock (this)
				{
					if (RecordFactory == null)
						return null;

					// The first factory seen for a table name wins: a later factory with the same
					// name but other columns gets the cached info. Matching ignores case.
					DbTableInfo tableInfo = _TempTableInfos[RecordFactory.TableName] as DbTableInfo;

					if (tableInfo == null)
					{
						tableInfo = new DbTableInfo(_Database, RecordFactory);
						_TempTableInfos.Add(RecordFactory.TableName, tableInfo);
					}

					return tableInfo;
				}
			}
		}

		public int Count
		{
			get
			{
				lock (this)
				{
					// Count and Keys force a full load, once.
					_PreloadTableInfos();
					return _TableInfos.Count;
				}
			}
		}

		public ICollection Keys
		{
			get
			{
				lock (this)
				{
					_PreloadTableInfos();
					return _TableInfos.Keys;
				}
			}
		}

		/// <summary>
		/// Takes the same lock as the other members.
		/// </summary>
		public void PreloadTableInfos()
		{
			lock (this)
			{
				_PreloadTableInfos();
			}
		}

		public DbTableType TableType
		{
			get
			{
				return _TableType;
			}
		}

		private void _PreloadTableInfos()
		{
			// Runs once, also after _Create has looked up single names; their infos are kept.
			if (!_Preloaded)
			{
				using (TransactionScope txs = new TransactionScope(TransactionScopeOption.Suppress))
				{
					using (IDbConnection conn = DataConnectionManager.ConstructConnection(_Database))
					{
						conn.Open();
						IDbCommand cmd = conn.CreateCommand();
						// Lists only objects of this collection's type; the schema parameter is
						// null.
						cmd.CommandText = "exec sp_tables_rowset;2 @table_schema, @table_type";
						cmd.AddParameter("@table_schema", DbType.String, DBNull.Value, 256);

						if (_TableType == DbTableType.Table)
							cmd.AddParameter("@table_type", DbType.String, "TABLE", 2 * 255);
						else
							cmd.AddParameter("@table_type", DbType.String, "VIEW", 2 * 255);

						using (IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
						{
							int SchemaOrdinal = rd.GetOrdinal("TABLE_SCHEMA");
							int TableNameOrdinal = rd.GetOrdinal("TABLE_NAME");

							// Built on the side and swapped in only after the last row. A failed
							// read therefore leaves the earlier dictionary in place and _Preloaded
							// false.
							Dictionary<string, DbTableInfo> loaded = new Dictionary<string, DbTableInfo>(StringComparer.OrdinalIgnoreCase);

							while (rd.Read())
							{
								string Schema = rd.GetString(SchemaOrdinal);
								string TableName = rd.GetString(TableNameOrdinal);

								// Keys are bare table names, so the same name in two schemas keeps
								// the last one listed.
								loaded[TableName] = _TableInfos != null && _TableInfos.ContainsKey(TableName) ? _TableInfos[TableName] : new DbTableInfo(_Database, Schema, TableName, _TableType);
							}
							// Infos looked up earlier are reused, so their loaded columns and keys
							// survive. Entries missing from this rowset are dropped.
							_TableInfos = loaded;
							_Preloaded = true;
						}
					}
					txs.Complete();
				}
			}

		}

		private void _Create(string s)
		{
			// Created here when the indexer runs before any preload.
			if (_TableInfos == null)
				_TableInfos = new Dictionary<string, DbTableInfo>(StringComparer.OrdinalIgnoreCase);

			// Names match without case, as the server's do.
			if (_TableInfos.ContainsKey(s))
				return;

			using (TransactionScope txs = new TransactionScope(TransactionScopeOption.Suppress))
			{
				using (IDbConnection conn = DataConnectionManager.ConstructConnection(_Database))
				{
					conn.Open();
					IDbCommand cmd = conn.CreateCommand();
					// Looks up the single name with no schema or type filter; rows of other types
					// are skipped below.
					cmd.CommandText = "exec sp_tables_rowset @table";
					cmd.AddParameter("@table", DbType.String, s, 256);

					using (IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
					{
						int SchemaOrdinal = rd.GetOrdinal("TABLE_SCHEMA");
						int TableNameOrdinal = rd.GetOrdinal("TABLE_NAME");
						int TableTypeOrdinal = rd.GetOrdinal("TABLE_TYPE");

						while (rd.Read())
						{
							string Schema = rd.GetString(SchemaOrdinal);
							string TableName = rd.GetString(TableNameOrdinal);

							// The rowset lists every type; only this collection's type is kept, as
							// in _PreloadTableInfos.
							if (rd.GetString(TableTypeOrdinal) != (_TableType == DbTableType.Table ? "TABLE" : "VIEW"))
								continue;

							// The same name in two schemas keeps the last one listed.
							_TableInfos[TableName] = new DbTableInfo(_Database, Schema, TableName, _TableType);
						}
					}
				}
				txs.Complete();
			}
		}

		/// <summary>
		/// Goes through the indexer, so it can query the server, and it caches a table that is
		/// found.
		/// </summary>
		public bool Contains(string TableName)
		{
			return this[TableName] != null;
		}

		public DbTableInfos(DbDatabase Database, DbTableType TableType)
		{
			// Factory-built infos match table names without regard to case. _TableInfos stays null
			// until its first use.
			_TempTableInfos = new HybridDictionary(true);
			_Database = Database;
			_TableType = TableType;
		}
	}
}
