/*
 * Describes one table or view and loads its catalog details lazily: the column list, the key
 * column positions and the dependent tables. Columns runs a schema-only SELECT over all columns,
 * or only over those a record factory names. It combines that schema table with per-column default
 * data from sp_columns_rowset into a DbColumns. PrimaryKeyColumns reads the key column names from
 * sp_primary_keys_rowset and turns them into positions within Columns, so it loads Columns first.
 * Each lazy member runs under the instance lock on its own connection and caches its result.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;

using Cydemex.TalroZa.Tools;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbTableInfo
	{
		private DbDatabase _Database;
		private string _Schema;
		private string _TableName;
		private DbTableType _TableType;
		private DbColumns _Columns;
		private string[] _ColumnNames;
		private int[] _PrimaryKeyColumns;
		private bool _PrimaryKeyColumnsCalculated;
		private DbDependentTables _DependentTables;

		public string Schema
		{
			get
			{
				return _Schema;
			}
		}

		public string TableName
		{
			get
			{
				return _TableName;
			}
		}

		/// <summary>
		/// Brackets both parts and doubles any ']' inside them: schema dbo and table A]B give
		/// [dbo].[A]]B].
		/// </summary>
		public string SchemaTableName
		{
			get
			{
				return "[" + _QuoteIdentifier(_Schema) + "].[" + _QuoteIdentifier(_TableName) + "]";
			}
		}

		public DbDatabase Database
		{
			get
			{
				return _Database;
			}
		}

		public DbColumns Columns
		{
			get
			{
				lock (this)
				{
					if (_Columns == null)
					{
						try
						{
							using (TransactionScope txs = new TransactionScope(TransactionScopeOption.Suppress))
							{
								using (IDbConnection conn = DataConnectionManager.ConstructConnection(_Database))
								{
									conn.Open();
									// Built first on the same connection. Its constructor closes
									// its reader before the SELECT runs, which a connection
									// allowing only one open reader at a time requires.
									_ColumnInfos ColumnInfo = new _ColumnInfos(conn, Schema, TableName);
									IDbCommand cmd = conn.CreateCommand();
									string ColumnNames;

									// Without a factory column list, all columns are selected. A
									// list is joined as it stands: Id and Name give SELECT Id,
									// Name FROM [dbo].[T].
									if (_ColumnNames == null)
										ColumnNames = "*";
									else
									{
										StringBuilder Builder = new StringBuilder();

										for (int i = 0; i < _ColumnNames.Length; i++)
										{
											if (i > 0)
												Builder.Append(", ");

											Builder.Append(_ColumnNames[i]);
										}

										ColumnNames = Builder.ToString();
									}

									cmd.CommandText = "SELECT " + ColumnNames + " FROM " + SchemaTableName;

									using (IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SchemaOnly | CommandBehavior.SequentialAccess))
									{
										_Columns = new DbColumns(rd.GetSchemaTable(), ColumnInfo);
									}
								}

								txs.Complete();
							}
						}
						catch (Exception e)
						{
							// Any failure, from opening the connection to reading the schema, is
							// rethrown as DbCoreException naming the table, with the original as
							// the inner exception. _Columns stays null, so the next call retries.
							throw new DbCoreException("Kunde inte hämta kolumner '" + SchemaTableName + "': " + e.Message, e);
						}
					}
				}

				return _Columns;
			}
		}

		public int[] PrimaryKeyColumns
		{
			get
			{
				// Views have no key: each call gets a new empty array, with no lock and no
				// caching.
				if (TableType == DbTableType.View)
					return new int[] { };

				lock (this)
				{
					if (!_PrimaryKeyColumnsCalculated)
					{
						using (TransactionScope txs = new TransactionScope(TransactionScopeOption.Suppress))
						{
							using (IDbConnection conn = DataConnectionManager.ConstructConnection(_Database))
							{
								conn.Open();
								IDbCommand cmd = conn.CreateCommand();

								cmd.CommandText = "exec sp_primary_keys_rowset @table_name, @table_schema";
								cmd.AddParameter("@table_name", DbType.String, TableName, 256);
								cmd.AddParameter("@table_schema", DbType.String, Schema, 256);

								using (IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
								{
									StringCollection ColumnNames = new StringCollection();
									int NameOrdinal = rd.GetOrdinal("COLUMN_NAME");

									while (rd.Read())
										ColumnNames.Add(rd.GetString(NameOrdinal));

									int Count = ColumnNames.Count;

									// With no key rows, _PrimaryKeyColumns stays null, and callers
									// get null.
									if (Count > 0)
									{
										_PrimaryKeyColumns = new int[Count];

										// This re-enters the lock through Columns, which a C# lock
										// allows on the same thread. The positions index into that
										// column list.
										DbColumns Columns = this.Columns;
										int ColumnCount = Columns.Count;

										for (int i = 0; i < Count; i++)
										{
											string ColumnName = ColumnNames[i];

											// -1 means not found yet, and the loop stops at the
											// first match that ignores case. Example: key Id over
											// columns Name and ID gives position 1.
											_PrimaryKeyColumns[i] = -1;

											for (int j = 0; j < ColumnCount && _PrimaryKeyColumns[i] == -1; j++)
											{
												if (string.Compare(ColumnName, Columns[j].Name, true) == 0)
													_PrimaryKeyColumns[i] = j;
											}

											// A key column missing from the selected columns, as
											// when a factory list leaves it out, is an error.
											if (_PrimaryKeyColumns[i] == -1)
												throw new DbCoreException("A primary key field is missing in the column list");
										}
									}
								}
							}

							txs.Complete();
						}
					}

					// Set only after the query succeeded. An exception skips it, so the next call
					// queries again.
					_PrimaryKeyColumnsCalculated = true;

					return _PrimaryKeyColumns;
				}
			}
		}

		public bool DirtyFieldType
		{
			get
			{
				return Columns.DirtyFieldType;
			}
		}

		public DbDependentTables DependentTables
		{
			get
			{
				lock (this)
				{
					if (_DependentTables == null)
						_DependentTables = new DbDependentTables(_Database, _TableName);

					return _DependentTables;
				}
			}
		}

		public DbTableType TableType
		{
			get
			{
				return _TableType;
			}
		}

		public DbTableInfo(DbDatabase Database, string Schema, string TableName, DbTableType TableType)
		{
			_Database = Database;
			_Schema = Schema;
			_TableName = TableName;
			_TableType = TableType;
			_PrimaryKeyColumnsCalculated = false;
		}

		/// <summary>
		/// Copies the factory's column names, so later changes to the factory's array do not alter
		/// the SELECT.
		/// </summary>
		public DbTableInfo(DbDatabase Database, DbRecordFactory RecordFactory) :
			this(Database, RecordFactory.Schema, RecordFactory.TableName, RecordFactory.TableType)
		{
			string[] ColumnNames = RecordFactory.Columns; 
			int Count = ColumnNames.Length;

			_ColumnNames = new string[Count];

			for (int i = 0; i < Count; i++)
				_ColumnNames[i] = ColumnNames[i];
		}

		public override string ToString()
		{
			return _TableName;
		}

		private static string _QuoteIdentifier(string Name)
		{
			return Name == null ? null : Name.Replace("]", "]]");
		}

		#region Helper Class

		internal class _ColumnInfo
		{
			private string _ColumnName;
			private bool _HasDefault;
			private string _DefaultValue;

			public string ColumnName
			{
				get
				{
					return _ColumnName;
				}
			}

			public bool HasDefault
			{
				get
				{
					return _HasDefault;
				}
			}

			public string DefaultValue
			{
				get
				{
					return _DefaultValue;
				}
			}

			public _ColumnInfo(IDataRecord rec)
			{
				_ColumnName = rec.GetString(rec.GetOrdinal("COLUMN_NAME"));
				_HasDefault = rec.GetBoolean(rec.GetOrdinal("COLUMN_HASDEFAULT"));

				int OrdDefault = rec.GetOrdinal("COLUMN_DEFAULT");

				// A null default becomes an empty string; HasDefault tells whether a default
				// exists.
				_DefaultValue = rec.IsDBNull(OrdDefault) ? string.Empty : rec.GetString(OrdDefault);
			}
		}

		internal class _ColumnInfos : SortedList<string, _ColumnInfo>
		{
			/// <summary>
			/// Matching ignores case under the current culture, so a second column name that is
			/// equal apart from case makes Add throw.
			/// </summary>
			public _ColumnInfos(IDbConnection conn, string schema, string tableName)
				: base(StringComparer.CurrentCultureIgnoreCase)
			{
				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "sp_columns_rowset";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@table_name", DbType.String, tableName, 256);
				cmd.AddParameter("@table_schema", DbType.String, schema, 256);

				IDataReader rd = cmd.ExecuteKeyInfo(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);

				try
				{
					while (rd.Read())
					{
						_ColumnInfo Info = new _ColumnInfo(rd);
						Add(Info.ColumnName, Info);
					}
				}
				finally
				{
					rd.Close();
				}
			}

			/// <summary>
			/// A column with no row in the rowset gives null.
			/// </summary>
			public new _ColumnInfo this[string columnName]
			{
				get
				{
					_ColumnInfo Info;
					return TryGetValue(columnName, out Info) ? Info : null;
				}
			}
		}
		#endregion
	}
}
