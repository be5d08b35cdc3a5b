/*
 * Writes a list of records back to their table, choosing delete, insert or update SQL per record
 * from the factory's column metadata. SaveInit fixes the records, the columns and the key WHERE
 * clause. Save then walks the records and fires each record's events; a record whose own
 * DeleteRecord, InsertRecord or UpdateRecord handler returns true skips the generated SQL. Deletes
 * and updates run on the connection Save keeps in m_DataConnection, so they only work during Save.
 * Inserts use their own connection inside a transaction scope and read back identity and database
 * default values. Failures are collected per record and thrown together at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbRecordSaver
	{

		private DbRecordFactory m_RecordFactory;
		private List<DbRecord> m_Records;

		/// <summary>
		/// Indexes into m_Columns of the key columns, empty when the factory gives none; m_Where
		/// and InitSave both list them in this order.
		/// </summary>
		private int[] m_IdentityColumns;
		private DbColumns m_Columns;
		private DbCoreConnection m_CoreConnection;
		private DataConnection m_DataConnection;
		/// <summary>
		/// Key condition shared by DELETE and UPDATE, e.g. key columns Id and Rev give "Id=&lt;key
		/// Id&gt; AND Rev=&lt;key Rev&gt;", with the parameter names taken from GetKeyName(name,
		/// true).
		/// </summary>
		private string m_Where;
		/// <summary>
		/// Built on the first delete and reused for later ones; disposed at the end of Save.
		/// </summary>
		private IDbCommand m_DeleteCommand;
		/// <summary>
		/// Per-column HasDefault flags, set in Save only when the batch holds a changed new record
		/// and the table has defaults; while null, GetDefaultFields returns null and no defaults
		/// are read back.
		/// </summary>
		private BitArray m_Defaults;

		/// <summary>
		/// Shared by both constructors; the WHERE clause is built once here because every delete
		/// and update in this saver matches on the same key columns.
		/// </summary>
		private void SaveInit(DbRecordFactory RecordFactory, List<DbRecord> Records)
		{
			this.m_RecordFactory = RecordFactory;
			this.m_CoreConnection = this.m_RecordFactory.DbCoreConnection;
			this.m_Records = Records;

			// A table with no key gives null; an insert needs no key.
			this.m_IdentityColumns = this.m_RecordFactory.GetIdentityColumns() ?? new int[0];
			this.m_Columns = this.m_CoreConnection.DbDatabase.TableInfos[this.m_RecordFactory].Columns;

			StringBuilder builder = new StringBuilder();

			for(int i=0;i<this.m_IdentityColumns.Length;i++)
			{
				DbColumn col = this.m_Columns[this.m_IdentityColumns[i]];
				if(i > 0) builder.Append(" AND ");
				builder.Append(col.Name);
				builder.Append("=");
				builder.Append(DbSqlFacade.GetKeyName(col.Name, true));
				
			}

			this.m_Where = builder.ToString();
			
		}

		/// <summary>
		/// Saves one record; wrapping it in a list lets Save treat both constructors alike.
		/// </summary>
		public DbRecordSaver(DbRecordFactory RecordFactory, DbRecord Record)
		{
			List<DbRecord> records = new List<DbRecord>();
			records.Add(Record);

			this.SaveInit(RecordFactory, records);
		}

		public DbRecordSaver(DbRecordFactory RecordFactory, DbRecordsetBase Recordset)
		{
			// Only the records returned by GetNewAndChanged are saved.
			this.SaveInit(RecordFactory, Recordset.GetNewAndChanged());
		}

		/// <summary>
		/// Called only after a record's own handler has declined, so a record that saves itself is
		/// not blocked by the table type.
		/// </summary>
		private void CanSave()
		{
			if(this.m_RecordFactory.TableType != DbTableType.Table)
				throw new DbCoreException("Det går endast att spara data till tabeller, inte t.ex. vyer");
		}

		private void DeleteRecord(DbRecord Record)
		{
			Record.FireOnBeforeDelete();
			// A true result means the record deleted itself and no SQL runs; the before and after
			// delete events fire either way.
			if(!Record.DeleteRecord(this.m_CoreConnection.GetDataConnectionManager()))
			{
				this.CanSave();

				if(!Record.IsNew) // ska inte radera en rad som inte finns i databasen
				{
                    // The command and its key parameters are created once per Save and prepared;
                    // after that only the parameter values change from record to record.
                    if (this.m_DeleteCommand == null)
                    {
                        this.m_DeleteCommand = this.m_DataConnection.CreateNewCommand();
                        this.m_DeleteCommand.CommandText = "DELETE FROM " + this.m_RecordFactory.SchemaTableName + " WHERE " + this.m_Where;
                        this.InitSave(this.m_DeleteCommand);
                        DbSqlFacade.PrepareCommandWinApiTimer(this.m_DeleteCommand);// We need to prepare the command since it will be executed multiple times
                    }
                    // Writes this record's key values into the key parameters before each
                    // execution.
                    Record.WriteToParameters(this.m_DeleteCommand.Parameters, this.m_IdentityColumns, true, -1);
                    this.m_DataConnection.ExecSQL(this.m_DeleteCommand, true);
				}
			}
			Record.FireOnAfterDelete();
		}

		/// <summary>
		/// Lists, in column order, the indexes of changed columns plus AlwaysIncludeColumn; e.g.
		/// five columns with 1 and 3 changed and AlwaysIncludeColumn 0 give [0, 1, 3] and count 3.
		/// </summary>
		private void GetUpdateFields(DbRecord Record, int AlwaysIncludeColumn, out int UpdatedColumnCount, out int[] UpdateFields)
		{
			UpdatedColumnCount = 0;
			UpdateFields = new int[this.m_Columns.Count];

			for(int i=0;i<this.m_Columns.Count;i++)
			{
                if (Record.GetIsFieldChanged(i) || i == AlwaysIncludeColumn)
                {
                    UpdateFields[UpdatedColumnCount] = i;
                    UpdatedColumnCount++;
                }
            }
			// Trims the array so its length equals UpdatedColumnCount.
			Array.Resize(ref UpdateFields, UpdatedColumnCount);
		}

		private void UpdateRecord(DbRecord Record)
		{
			Record.FireOnBeforeUpdate();
			// As with delete, a true result skips the generated SQL.
			if(!Record.UpdateRecord(this.m_CoreConnection.GetDataConnectionManager()))
			{
				this.CanSave();

				int columnCount;
				int[] updateFields;
				// -1 matches no column, so only changed columns go into the SET list.
				this.GetUpdateFields(Record, -1, out columnCount, out updateFields);

				// A fresh command per record, because the SET list depends on which columns
				// changed.
				using(IDbCommand command = this.m_DataConnection.CreateNewCommand())
				{
					// Adds the key parameters that m_Where names; the SET parameters use
					// GetKeyName(name, false) and are added in the loop below.
					this.InitSave(command);

					StringBuilder set = new StringBuilder();
					for(int i=0;i<columnCount;i++)
					{
						DbColumn column = this.m_Columns[updateFields[i]];
						string paramName = DbSqlFacade.GetKeyName(column.Name, false);
						if(i > 0) set.Append(", ");
						set.Append(column.Name);
						set.Append("=");
						set.Append(paramName);
                        DbSqlFacade.AddParameter(command, paramName, column);
					}
					command.CommandText = "UPDATE " + this.m_RecordFactory.SchemaTableName + " SET " + set.ToString() + " WHERE " + this.m_Where;
					
					// Key values fill the WHERE parameters and changed values fill the SET
					// parameters.
					Record.WriteToParameters(command.Parameters, this.m_IdentityColumns, true, -1);
					Record.WriteToParameters(command.Parameters, updateFields, false, -1);
					
					this.m_DataConnection.ExecSQL(command, true);
				}

			}
			Record.FireOnAfterUpdate();
		}

		private void InsertRecord(DbRecord Record)
		{	
			Record.FireOnBeforeInsert();
			if(!Record.InsertRecord(this.m_CoreConnection.GetDataConnectionManager()))
			{
				this.CanSave();
				
				// Any out-of-range index collapses to NO_ID, so the later checks only need to
				// compare against NO_ID.
				int identityColumn = this.m_RecordFactory.IdentityColumn;
				if(identityColumn < 0 || identityColumn >= this.m_Columns.Count) identityColumn = DbConsts.NO_ID;
				
				int columnCount;
				int[] insertFields;
				// The identity column is always included so the SelectMax path can list it; e.g.
				// identity 0 with column 2 changed gives [0, 2].
				this.GetUpdateFields(Record, identityColumn, out columnCount, out insertFields);
				
				// Columns with a database default that this insert leaves out; their stored values
				// must be read back after the insert.
				BitArray defaultFields = this.GetDefaultFields(insertFields);

				// The delegate captures the defaultFields object, so the identity bit set further
				// down is seen when the reader runs.
				ReadRowDelegate readRowWithDefaultFields = delegate(IDataReader rdr) { Record.ReadFromRecord(rdr, defaultFields); };
				
				// The identity expression ({0}) and the defaulted columns of the trailing SELECT, in
				// column order as ReadFromRecord fills them, e.g. "Created, {0}, Status".
				string returnDefaultsFields;
				if(defaultFields != null)
				{
					StringBuilder tmp = new StringBuilder();
					for(int i=0; i < this.m_Columns.Count; i++)
						if(defaultFields[i] || i == identityColumn) tmp.Append((tmp.Length > 0 ? ", " : "") + (i == identityColumn ? "{0}" : this.m_Columns[i].Name));
					returnDefaultsFields = tmp.ToString();
				}
				else
					returnDefaultsFields = "{0}";

				// If the insert throws before Complete, disposing the scope exits with rollback.
				using(TransactionScope transScope = new TransactionScope(TransactionScopeOption.Required))
				{
				// Inserts run on their own persistent connection, not on the m_DataConnection that
				// Save opened.
				using(DataConnection dc = this.m_CoreConnection.GetPersistentDataConnection())
				{
					using(IDbCommand command = dc.CreateNewCommand())
					{
						StringBuilder columnnames = new StringBuilder();
						StringBuilder columnvalues = new StringBuilder();
						
						for(int i=0;i<columnCount;i++)
						{
							int columnindex = insertFields[i];

							// Identity kollumner (tempid+true) ska inte med i SCOPE_IDENTITY() fallet
							if((columnindex != identityColumn) || (this.m_RecordFactory.SelectMax))
							{
								DbColumn currentColumn = this.m_Columns[columnindex];
								
								string paramName;
								// The identity value is named from "tempid" to match the @tempid
								// variable that the SelectMax text declares, and no parameter is
								// added for it below.
								if(columnindex == identityColumn)
									paramName = DbSqlFacade.GetKeyName("tempid", false);
								else
									paramName = DbSqlFacade.GetKeyName(currentColumn.Name, false);
								
								if(columnnames.Length > 0)
								{
									columnnames.Append(", ");
									columnvalues.Append(", ");
								}

								columnnames.Append(currentColumn.Name);
								columnvalues.Append(paramName);
							
								if(columnindex != identityColumn)
									DbSqlFacade.AddParameter(command, paramName, currentColumn);
							}
						}
						
						string columns;
						// With nothing to insert, e.g. an identity-only table under
						// SCOPE_IDENTITY, the statement becomes "INSERT table default values".
						if(columnnames.Length==0)
							columns = " default values";
						else
							columns = " (" + columnnames.ToString() + ") VALUES (" + columnvalues.ToString() + ")";
						
						if(identityColumn != DbConsts.NO_ID)
						{
							// SelectMax computes the next id as MAX+1 (1 for an empty table) under
							// an exclusive table lock and selects it back; the other branch lets
							// the database assign the id and selects SCOPE_IDENTITY().
							if(this.m_RecordFactory.SelectMax)
								command.CommandText =
									"SET NOCOUNT ON " +
									"DECLARE @tempid int SELECT @tempid=ISNULL(MAX(" + this.m_Columns[identityColumn].Name + "), 0)+1 FROM " + this.m_RecordFactory.SchemaTableName + " WITH (TABLOCKX) " +
									"INSERT " + this.m_RecordFactory.SchemaTableName + columns + " SELECT " + string.Format(returnDefaultsFields, "@tempid");
							else
								command.CommandText = "INSERT " + this.m_RecordFactory.SchemaTableName + columns + " SELECT " + string.Format(returnDefaultsFields, "CAST(SCOPE_IDENTITY() AS int)");

							// With defaults, the SELECT reads the stored row by its new id, e.g.
							// "SELECT @tempid, Created FROM T WHERE Id = @tempid"; setting the
							// identity bit makes ReadFromRecord store the id as well.
							if(defaultFields != null)
							{
								defaultFields[identityColumn] = true;
								command.CommandText += " FROM " + this.m_RecordFactory.SchemaTableName + " WHERE " + this.m_Columns[identityColumn].Name + " = ";
								if(this.m_RecordFactory.SelectMax)
									command.CommandText += "@tempid";
								else
									command.CommandText += "SCOPE_IDENTITY()";
							}


						}
						else
							command.CommandText = "INSERT " + this.m_RecordFactory.SchemaTableName + columns;
						
						Record.WriteToParameters(command.Parameters, insertFields, false, identityColumn);

                        if (identityColumn != DbConsts.NO_ID)
                        {
                            if (this.m_RecordFactory.SelectMax)
                            {
                                if (defaultFields != null)
                                {
                                    // Exactly one row must come back; it fills the identity and
                                    // the defaulted columns.
                                    int affectedRecords = dc.ExecuteReader(command, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | CommandBehavior.SingleRow, readRowWithDefaultFields, true);

                                    if (affectedRecords != 1)
                                    {
                                        throw new DbCoreException("Kunde inte läsa tillbaka 'default'-värden från tabellen");
                                    }
                                }
                                else
                                    Record.SetAsLong(identityColumn, Convert.ToInt32(dc.ExecuteScalar(command, true)));

                            }
                            else
                            {
                                if (defaultFields != null)
                                {
                                    int iAffectedRecords = dc.ExecuteReader(command, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | CommandBehavior.SingleRow, readRowWithDefaultFields, true);
                                    if (iAffectedRecords != 1) // den nya raden ska finnas, annars bor Exception ha kastats
                                    {
                                        throw new DbCoreException("Kunde inte läsa tillbaka 'default'-värden från tabellen");
                                    }
                                }
                                else
                                {
                                    // Only the new id was selected, so it is read as a scalar.
                                    Record.SetAsLong(identityColumn, Convert.ToInt32(dc.ExecuteScalar(command, true)));
                                }
                            }
                        }
                        else
                        {
                            // Without an identity column nothing is read back, even when
                            // defaultFields is set.
                            dc.ExecSQL(command, true);
                        }
                    }
				}
                    // Reached only when the insert and its read-back succeeded, so the scope exits
                    // with commit.
                    transScope.Complete();
				}
			}
			Record.FireOnAfterInsert();
		}
		
		/// <summary>
		/// Spara skall endast anropas en gång!
		/// </summary>
		public void Save()
		{
			if(this.m_RecordFactory == null) throw new DbCoreException("Det går endast att spara när man laddat ett Recordset med hjälp DbRecordFactory");

			// Tar reda på om det finns några tabeller med tidigare default värden som ska sparas
			foreach(DbRecord record in this.m_Records)
			{
				// A changed, new, non-deleted record means a pending insert, and the first one
				// found is enough to enable default read-back for the whole batch.
				if(record.IsChanged && (record.Flags & (DbRecord.RecordFlags.IsDeleted | DbRecord.RecordFlags.IsNew)) == DbRecord.RecordFlags.IsNew)
				{
					if(this.m_Columns.HasDefaults)
					{
						this.m_Defaults = new BitArray(this.m_Columns.Count);
						for(int i=0; i < this.m_Columns.Count; i++)
							this.m_Defaults[i] = this.m_Columns[i].HasDefault;
					}
					break;
				}
			}

            // DeleteRecord and UpdateRecord use this connection for the whole loop; it is disposed
            // in the finally block.
            this.m_DataConnection = this.m_CoreConnection.GetPersistentDataConnection();
			try
			{
				StringBuilder errors = new StringBuilder();
				
				for(int i=0;i<this.m_Records.Count;i++)
				{	
					// Deleted is checked before new, so a new record that was deleted goes to
					// DeleteRecord, which runs no SQL because IsNew is set.
					DbRecord record = this.m_Records[i];
					// Errors are caught per record so the rest of the batch is still saved.
					try
					{
						// Känna av ev. fel och ändringar
						record.FireOnSave();
					
						// Spara bara i internminnet ändrade rekords
						if(record.IsChanged)
						{
							// Fire before Save
							record.FireOnBeforeSave();

							// Spara i databasen
							if(record.IsDeleted)
								DeleteRecord(record);
							else
								if(record.IsNew)
								InsertRecord(record);
							else
								UpdateRecord(record);

							// Fire after Save
							record.SetErrorException(null);
							record.FireOnAfterSave();
						}
						else
							record.SetErrorException(null);
					}
					catch(Exception e)
					{
						if(errors.Length > 0) errors.Append(Environment.NewLine);
						errors.Append(e.Message);

						record.SetErrorException(e);
					}
					// CleanUp and FireOnSaveCompleted run for every record, whether it saved, was
					// unchanged or failed.
					record.CleanUp();

					record.FireOnSaveCompleted();
				}
				
				// E.g. two failing records give one exception whose message holds both messages on
				// separate lines.
				if(errors.Length > 0)
					throw new DbCoreException(errors.ToString());

			}
			finally
			{	
                    if(this.m_DeleteCommand != null)
                        this.m_DeleteCommand.Dispose();
                    if(this.m_DataConnection != null)
                        ((IDisposable)this.m_DataConnection).Dispose();
			}
		}


		/// <summary>
		/// Adds one parameter per key column, named as in m_Where, to a command that uses that
		/// WHERE clause; the values are written later for each record.
		/// </summary>
		private void InitSave(IDbCommand command)
		{
			for(int i=0;i<this.m_IdentityColumns.Length;i++)
			{
				DbColumn column = this.m_Columns[this.m_IdentityColumns[i]];
                DbSqlFacade.AddParameter(command, DbSqlFacade.GetKeyName(column.Name, true), column);
			}
		}

		/// <summary>
		/// Starts from m_Defaults and clears every inserted column; e.g. defaults at 1 and 3 with
		/// inserted [0, 1, 2] leave 3, while inserted [1, 3] leaves nothing and gives null, as a
		/// null m_Defaults does.
		/// </summary>
		private BitArray GetDefaultFields(int[] Columns)
		{
			if(this.m_Defaults == null)
				return null;
			else
			{
				BitArray array = new BitArray(this.m_Defaults);
				foreach(int i in Columns)
					array[i] = false;
				int j = 0;
				foreach(bool Bit in array)
					if(Bit) j++;
				if(j > 0)
					return array;
				else
					return null;
			}
		}
	}
}
