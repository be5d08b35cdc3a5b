/*
 * Describes temporary SQL tables and tracks those a handler creates on one persistent connection.
 * The typed column classes only fix the data type, length, precision and scale they pass to
 * TempDataColumnBase. TempDataColumns gathers them as DataColumns, or takes a select statement's
 * schema when buildFromSelect runs. TempTableHandler creates each table through TempTable, finds
 * existing ones by their normalized original name and tracks which one is active. On dispose it
 * drops the unprotected tables and releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Cydemex.TalroZa.Server;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.TempTables
{
	public class TempTableColumnChar : TempDataColumnBase
	{
		/// <summary>
		/// The column length is maxLength, while precision and scale stay 0; the shorter overload
		/// lets the column accept nulls.
		/// </summary>
		public TempTableColumnChar(string columnName, int maxLength, bool allowDBNull)
			: base(columnName, TempTableDataTypes.dtChar, maxLength, 0, 0, allowDBNull) 
		{
		}

		public TempTableColumnChar(string columnName, int maxLength)
			: this(columnName, maxLength, true)
		{
		}
	}
	public class TempTableColumnInt : TempDataColumnBase
	{
		/// <summary>
		/// Integer columns carry no length, precision or scale, so all three are passed as 0.
		/// </summary>
		public TempTableColumnInt(string columnName, bool allowDBNull)
			: base(columnName, TempTableDataTypes.dtInt, 0, 0, 0, allowDBNull)
		{
		}

		public TempTableColumnInt(string columnName)
			: this(columnName, true)
		{
		}
	}
	public class TempTableColumnSmallInt : TempDataColumnBase
	{
		public TempTableColumnSmallInt(string columnName, bool allowDBNull)
			: base(columnName, TempTableDataTypes.dtSmallInt, 0, 0, 0, allowDBNull)
		{
		}

		public TempTableColumnSmallInt(string columnName)
			: this(columnName, true)
		{
		}
	}
	public class TempTableColumnDecimal : TempDataColumnBase
	{
		/// <summary>
		/// Precision and scale go to the base and the length stays 0, so precision 10 and scale 2
		/// describe a decimal of 10 digits with 2 after the point.
		/// </summary>
		public TempTableColumnDecimal(string columnName, int precision, int scale, bool allowDBNull)
			: base(columnName, TempTableDataTypes.dtDecimal, 0, precision, scale, allowDBNull)
		{
		}

		public TempTableColumnDecimal(string columnName, int precision, int scale)
			: this(columnName, precision, scale, true)
		{
		}
	}
	public class TempTableColumnDateTime : TempDataColumnBase
	{
		public TempTableColumnDateTime(string columnName, bool allowDBNull)
			: base(columnName, TempTableDataTypes.dtDateTime, 0, 0, 0, allowDBNull)
		{
		}

		public TempTableColumnDateTime(string columnName)
			: this(columnName, true)
		{
		}
	}


	/// <summary>
	/// When an optional select statement is given, buildFromSelect replaces the column list with
	/// that statement's schema.
	/// </summary>
	public class TempDataColumns : List<DataColumn>
	{
		/// <summary>
		/// Select text whose schema replaces the columns in buildFromSelect; the empty default
		/// leaves the list as it was built.
		/// </summary>
		string selectStatement;
		public TempDataColumns()
		{
			selectStatement = string.Empty;
		}
		public TempDataColumns(string selectSqlStatement)
			:this()
		{
			selectStatement = selectSqlStatement;
		}

		/// <summary>
		/// Skapa Kolumnlista från en array enligt fältbeskrivningslista
		/// </summary>
		public TempDataColumns(TempDataColumnBase[] tempDataColumns)
			:this()
		{
			// GetUpperBound(0) is the last index, so an empty array gives -1 and adds nothing.
			for (int i = 0; i <= tempDataColumns.GetUpperBound(0); i++)
			{
				this.AddColumn(tempDataColumns[i]);
			}
		}

		public TempDataColumns(System.Collections.IEnumerable tempDataColumns)
			: this()
		{
			// Each element is cast to TempDataColumnBase, so an element of any other type throws
			// InvalidCastException.
			foreach (TempDataColumnBase column in tempDataColumns)
			{
				this.AddColumn(column);
			}
		}
		public void AddColumn(TempDataColumnBase column)
		{
			this.Add(column);
		}

		public void AddColumn(string columnName, Type columnType, int maxSize, bool allowDBNull)
		{
			DataColumn col = new DataColumn(columnName, columnType);
			// -1 leaves MaxLength at the DataColumn default; the overloads without a size pass -1.
			if (maxSize != -1) col.MaxLength = maxSize;
			col.AllowDBNull = allowDBNull;
			this.Add(col);

		}
		public void AddColumn(string columnName, Type columnType, int maxSize)
		{
			AddColumn(columnName, columnType, maxSize, true);
		}

		public void AddColumn(string columnName, Type columnType, bool allowDBNull)
		{
			AddColumn(columnName, columnType, -1, allowDBNull);
		}

		public void AddColumn(string columnName, Type columnType)
		{
			AddColumn(columnName, columnType, -1, true);
		}

		internal void buildFromSelect(DataConnection dataConnection)
		{
			if (selectStatement == string.Empty)
				return;

			DataTable t = new DataTable();
			// FillSchema reads with CommandBehavior.SchemaOnly, so t gets columns but no rows, and
			// logging is not required for this read.
			dataConnection.FillSchema(selectStatement, t, false);

			// The schema replaces every column added before rather than adding to them.
			this.Clear();
			foreach (DataColumn c in t.Columns)
				Add(c);
		}


	}

	/// <summary>
	/// Hållare för temporära tabeller
	/// </summary>
	public class TempTableHandler : IDisposable
	{
		//Databas
		private DataConnection dataConnection;

		//Tabellernas namn och typer
		private List<TempTable> tableList;
		//Aktiv tabell med startvärde -1 (Ingen alls)
		private int activeTempTableIdx = -1;

		//Förvald tabelltyp
		private TempTableEnum defaultTableType;

		#region constructors
		/// <summary>
		/// Skapa objektet - Inga tabeller
		/// </summary>
		/// <param name="DbCoreConn">Databas i systemet</param>
		public TempTableHandler(DbCoreConnection DbCoreConn)
			:this(DbCoreConn, TempTableEnum.tableInTempDbPrivate)
		{
		}

		public TempTableHandler(DbCoreConnection DbCoreConn, TempTableEnum defaultTabellTyp)
		{
			// The handler keeps this persistent connection for its whole lifetime, and every
			// TempTable it creates uses it.
			this.dataConnection = DbCoreConn.GetPersistentDataConnection();
			defaultTableType = defaultTabellTyp;
			tableList = new List<TempTable>();
		}
		#endregion




		#region properties

		public DataConnection Connection
		{
			get
			{
				return this.dataConnection;
			}
		}

		/// <summary>
		/// Index till aktiv tempTable
		/// </summary>
		public int ActiveTempTableIndex
		{
			// There is no range check here, so any value other than -1 must be a valid list index
			// when ActiveTempTable is read.
			set
			{
				activeTempTableIdx = value;
			}
			get
			{
				return activeTempTableIdx;
			}
		}

		/// <summary>
		/// Aktiv Tempstable
		/// </summary>
		public TempTable ActiveTempTable
		{
			get
			{
				if (tableList != null && activeTempTableIdx != -1)
					return tableList[activeTempTableIdx];
				else
					return null;
			}
		}

		/// <summary>
		/// Antal tabeller
		/// </summary>
		public int Count
		{
			get
			{
				if (tableList == null)
					return 0;
				else
					return tableList.Count;
			}
		}

        #endregion

        /// <summary>
        /// Reuses a table already known under the same normalized name, so " kund " and "KUND" both
        /// find "KUND", and calls its CreateTable again with allowOverwrite. A new table joins the
        /// list only after its CreateTable returns, so a failed create leaves the list unchanged.
        /// The first table created becomes active when none is.
        /// </summary>
        public TempTable CreateTable(string tableName, TempTableEnum tableType, TempDataColumns columns, bool isProtected, bool allowOverwrite)
        {

            TempTable tt;
            bool isNew = false;

            //Normalisera namnet
            tableName = tableName.Trim().ToUpper();

            tt = FindByOriginalName(tableName);
            if (tt == null)
            {
                tt = new TempTable(this.dataConnection, tableName, tableType, isProtected);
                isNew = true;
            }
            tt.CreateTable(columns, allowOverwrite);

            if (isNew) tableList.Add(tt);
            if (activeTempTableIdx == -1) activeTempTableIdx = tableList.IndexOf(tt);

            return tt;
        }
		/// <summary>
		/// Skapa en temporär tabell
		/// </summary>
		/// <param name="tableName">
		/// Namn på tabellen i sql-databasen. Om detta är tomt skapas namnet av systemet
		/// </param>
		/// <param name="tableDefinition">
		/// Kolumndefinition som skall läggas till i createsatsen
		/// </param>
		/// <param name="tableType">
		/// Typ av tabell
		/// </param>
		/// <returns>
		/// Den skapade tabellen
		/// </returns>
        public TempTable CreateTempTableLegacy(string tableName, string tableDefinition, TempTableEnum tableType, bool isProtected, bool allowOverwrite)
        {
            TempTable tt;
            bool isNew = false;

            if (tableName.Length == 0)
            {
                // With no name, a throwaway TempTable lets PrepareTableDefinition rewrite the
                // definition and supply a name, which the lookup below then uses.
                tt = new TempTable(this.dataConnection, string.Empty, tableType, false);
                tableDefinition = tt.PrepareTableDefinition(tableDefinition);
                tableName = tt.Name;
                if (tableName.Length == 0)
                {
                    throw new ArgumentException("Namn på temptabellen saknas");
                }
            }

            //Normalisera namnet
            tableName = tableName.Trim().ToUpper();

            tt = FindByOriginalName(tableName);
            if (tt == null)
            {
                // The table that is kept is built again with the caller's isProtected, not the
                // unprotected throwaway used for naming.
                tt = new TempTable(this.dataConnection, tableName, tableType, isProtected);
                isNew = true;
            }
            tt.CreateTableLegacy(tableDefinition, allowOverwrite);

            if (isNew) tableList.Add(tt);
            if (activeTempTableIdx == -1) activeTempTableIdx = tableList.IndexOf(tt);

            return tt;
        }
        /// <summary>
        /// The shorter overloads make the table unprotected and refuse overwrite unless asked. The
        /// ones without a type use defaultTableType, and the definition-only one lets the system
        /// name the table.
        /// </summary>
        public TempTable CreateTempTableLegacy(string tableName, string tableDefinition, TempTableEnum tableType)
        {
            return CreateTempTableLegacy(tableName, tableDefinition, tableType, false, false);
        }

        public TempTable CreateTempTableLegacy(string tableName, string tableDefinition)
        {
            return CreateTempTableLegacy(tableName, tableDefinition, this.defaultTableType, false, false);
        }

        public TempTable CreateTempTableLegacy(string tableName, string tableDefinition, bool allowOverwrite)
        {
            return CreateTempTableLegacy(tableName, tableDefinition, this.defaultTableType, false, allowOverwrite);
        }

        public TempTable CreateTempTableLegacy(string tableDefinition, TempTableEnum tableType)
        {
            return CreateTempTableLegacy(string.Empty, tableDefinition, tableType, false, false);
        }
		/// <summary>
		/// Släng temptable i sql
		/// </summary>
		/// <param name="index">
		/// Index till tabellen som skall tas bort
		/// </param>
		public bool DeleteTable(int index)
		{
			return DeleteTable(tableList[index]);
		}


		public bool DeleteTable(TempTable tempTable)
		{
			// A protected table is neither dropped nor removed, and false tells the caller so.
			if (tempTable.IsProtected)
				return false;

			// The SQL drop runs before the list changes, so if it throws, the table stays listed
			// and the active index is unchanged.
			tempTable.DeleteTable();
			// The active index follows the removal; it is none when its own table goes.
			int index = tableList.IndexOf(tempTable);
			tableList.Remove(tempTable);
			// With three tables and the third active at index 2, deleting the first makes index 1
			// active, which is still the same table. A table not in the list gives index -1 and
			// leaves the active index alone.
			if (activeTempTableIdx == index) activeTempTableIdx = -1;
			else if (index >= 0 && activeTempTableIdx > index) activeTempTableIdx--;

			return true;
		}
		/// <summary>
		/// Släng alla temptables i sql
		/// </summary>
		public int DeleteTables()
		{
            // Counts only the tables actually dropped; protected ones stay and are not counted.
            int r = 0;
			if (tableList != null && tableList.Count > 0)
			{
                //gör kopia av tabellistan, som borttagning kommer att påverka under loopen.
                List<TempTable> tableListCopy = new List<TempTable>(tableList.Count);                
                tableListCopy.AddRange(tableList);

                foreach (TempTable t in tableListCopy) {
                    if (DeleteTable(t)) r++;
                }
			}
            return r;
		}

		/// <summary>
		/// Finn tabell som uppfyller villkoret
		/// </summary>
        public TempTable Find(Predicate<TempTable> match)
        {
            return tableList.Find(match);
        }

        public TempTable Find(string tableName)
        {
            if (tableList == null)
                return null;

            // Compares Name exactly as given, with no trimming or upper-casing.
            return tableList.Find(delegate(TempTable suspect) { return suspect.Name == tableName; });
        }

        public TempTable FindByOriginalName(string tableName)
        {
            if (tableList == null)
                return null;

            // The create methods look up with the trimmed, upper-cased name, so callers must pass
            // that form to get a match.
            return tableList.Find(delegate(TempTable suspect) { return suspect.NameOriginal == tableName; });
        }
		/// <summary>
		/// Item med specificerat index
		/// </summary>
		public TempTable this[int index]
		{
			get
			{
				if (tableList == null)
					return null;
				else
					return tableList[index];
			}
		}

		/// <summary>
		/// Returnera namnet på itemet med specificerat index
		/// </summary>
		public string ItemName(int index)
		{
			TempTable tt = this[index];
			if (tt == null)
				return string.Empty;
			else
				return tt.Name;
		}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			// Only unprotected tables are dropped before the connection is disposed, which is
			// disposed also when a drop fails.
			try
			{
				DeleteTables();
			}
			finally
			{
				// DataConnection's Dispose closes the connection only when the connection is not
				// bound to a transaction.
				if (dataConnection != null) ((IDisposable)dataConnection).Dispose();
			}
		}

		#endregion
	}



}
