/*
 * Indexes the stored procedures of one database by their catalog names. The whole list is loaded
 * once, on the first use of Count, Keys or the indexer. All three take the instance lock before
 * loading, so only one load runs at a time.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;

using Cydemex.TalroZa.Tools;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbProcedureInfos
	{
		private DbDatabase _Database;
		private HybridDictionary _ProcedureInfos;

		public int Count
		{
			get
			{
				lock (this)
				{
					_Create();
					return _ProcedureInfos.Count;
				}
			}
		}

		public DbProcedureInfo this[string ProcedureName]
		{
			get
			{
				lock (this)
				{
					_Create();
					// A lookup needs the full listed name with its number suffix. Case is ignored,
					// and an unknown name gives null.
					return _ProcedureInfos[ProcedureName] as DbProcedureInfo;
				}
			}
		}

		public ICollection Keys
		{
			get
			{
				lock (this)
				{
					_Create();
					return _ProcedureInfos.Keys;
				}
			}
		}

		public DbProcedureInfos(DbDatabase Database)
		{
			_Database = Database;
		}

		private void _Create()
		{
			if (_ProcedureInfos == null)
			{
				using (TransactionScope txs = new TransactionScope(TransactionScopeOption.Suppress))
				{
					using (IDbConnection conn = DataConnectionManager.ConstructConnection(_Database))
					{
						conn.Open();
						IDbCommand cmd = conn.CreateCommand();

						cmd.CommandText = "sp_procedures_rowset;2";
						cmd.CommandType = CommandType.StoredProcedure;
						// No schema is named, which is how names that recur across schemas reach
						// the note below.
						cmd.AddParameter("@procedure_schema", DbType.String, DBNull.Value, 256);

						using (IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
						{
							int SchemaOrdinal = rd.GetOrdinal("PROCEDURE_SCHEMA");
							int ProcedureNameOrdinal = rd.GetOrdinal("PROCEDURE_NAME");

							_ProcedureInfos = new HybridDictionary(true);

							while (rd.Read())
							{
								string Schema = rd.GetString(SchemaOrdinal);
								string ProcedureName = rd.GetString(ProcedureNameOrdinal);

								// Keys keep the ';' suffix while DbProcedureInfo stores the name
								// without it; the same name in two schemas keeps the last one listed.
								_ProcedureInfos[ProcedureName] = new DbProcedureInfo(_Database, Schema, ProcedureName);
							}
						}
					}
					// Complete runs only after every row has been read.
					txs.Complete();
				}
			}
		}
	}
}
