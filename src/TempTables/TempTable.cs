using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections;

using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.TempTables
{
	/// <summary>
	/// Represents a database temporary table
	/// </summary>
	public class TempTable : IDisposable
	{
		/// <summary>
		/// Holds one table on one connection; DatabasePrefix and the name rules decide whether the
		/// table is a local #, a global ## or a real table.
		/// </summary>
		private DataConnection connection;
		private string originalName, actualName;
		private TempTableEnum tempTableType;
		private string legacyDefinition;
		/// <summary>
		/// isCreated is only set once a CREATE has been run; DeleteTable and the overwrite checks
		/// depend on it.
		/// </summary>
		bool isProtectedTable, isCreated, isLegacy;
		private TempDataColumns dataColumns;
		private bool ownsConnection;

		/// <summary>
		/// Defaults to a legacy private temp table with no connection; the public constructors then
		/// overwrite these values.
		/// </summary>
		private TempTable()
		{
			connection = null;
			ownsConnection = false;
			originalName = string.Empty;
			actualName = string.Empty;
			tempTableType = TempTableEnum.tableInTempDbPrivate;
			legacyDefinition = string.Empty;
			isProtectedTable = false;
			isCreated = false;
			dataColumns = null;
			isLegacy = true;
		}

		internal TempTable(DataConnection dataConnection, string tableName, TempTableEnum tableType, bool isProtected)
			: this()
		{
			// Creation inside an ambient transaction is refused outright.
			if (IsInTransaction)
			{
				throw new Exception("Temptabeller får inte skapas inom en transaktion");
			}
			connection = dataConnection;
			originalName = tableName;
			tempTableType = tableType;
			isProtectedTable = isProtected;
		}

		/// <summary>
		/// This constructor opens its own persistent connection, disposes of it on Dispose, and
		/// creates the table at once.
		/// </summary>
		public TempTable(DbCoreConnection DbCoreConn, string tableName, TempTableEnum tableType, bool isProtected, TempDataColumns columns)
			: this()
		{
			if (IsInTransaction)
			{
				throw new Exception("Temptabeller får inte skapas inom en transaktion");
			}
			connection = DbCoreConn.GetPersistentDataConnection();
			ownsConnection = true;
			originalName = tableName;
			tempTableType = tableType;
			isProtectedTable = isProtected;
			dataColumns = columns;
			isLegacy = false;
			// The connection opened here is released again if the table cannot be created.
			try
			{
				CreateTable();
			}
			catch
			{
				((IDisposable)connection).Dispose();
				throw;
			}
		}

		public TempTable(DbCoreConnection DbCoreConn, string tableName, TempTableEnum tableType, TempDataColumns columns)
			: this(DbCoreConn, tableName, tableType, false, columns)
		{
		}

		public TempTable(DbCoreConnection DbCoreConn, string tableName, TempTableEnum tableType, params TempDataColumnBase[] columns)
			: this(DbCoreConn, tableName, tableType, new TempDataColumns(columns))
		{
		}

		public TempTable(DbCoreConnection DbCoreConn, string tableName, TempTableEnum tableType, IEnumerable columns)
			: this(DbCoreConn, tableName, tableType, new TempDataColumns(columns))
		{
		}

		/// <summary>
		/// Shares the connection of the given table without owning it, so the temp table is visible
		/// on the same session.
		/// </summary>
		public TempTable(TempTable tempTable, string tableName, TempTableEnum tableType, bool isProtected, TempDataColumns columns)
			: this(tempTable.Connection, tableName, tableType, isProtected)
		{
			dataColumns = columns;
			CreateTable();
		}


		public TempTable(TempTable tempTable, string tableName, TempTableEnum tableType, TempDataColumns columns)
			: this(tempTable, tableName, tableType, false, columns)
		{
		}


		public TempTable(TempTable tempTable, string tableName, TempTableEnum tableType, TempDataColumnBase[] columns)
			: this(tempTable, tableName, tableType, new TempDataColumns(columns))
		{
		}

		public TempTable(TempTable tempTable, string tableName, TempTableEnum tableType, IEnumerable columns)
			: this(tempTable, tableName, tableType, new TempDataColumns(columns))
		{
		}

		public static string TableObjectTag
		{
			get
			{
				return "%%OBJECT%%";
			}
		}

		private bool IsInTransaction
		{
			get
			{
				return (Transaction.Current != null);
			}
		}

		public DataConnection Connection
		{
			get
			{
				return connection;
			}
		}

		public TempDataColumns DataColumns
		{
			get
			{
				return dataColumns;
			}
			set
			{
				dataColumns = value;
			}
		}

		/// <summary>
		/// The name is worked out once and cached; the Unique variants add a new GUID, so the name
		/// must stay fixed for the table's whole life.
		/// </summary>
		private string TableNameActualInternal
		{
			get
			{
				if (actualName.Length == 0)
				{
					// Any '#' the caller wrote is removed and then set again from the table type.
					string cleanedName = originalName.Trim().Replace("#", string.Empty);
					switch (tempTableType)
					{
						case TempTableEnum.legacyTableInDb:
							actualName = cleanedName;
							break;
						case TempTableEnum.legacyTableInDbUnique:
							actualName = (cleanedName + "_" + CreateUniqueSuffix());
							break;
						case TempTableEnum.tableInTempDbPrivate:
							actualName = ("#" + cleanedName);
							break;
						case TempTableEnum.tableInTempDbPrivateUnique:
							actualName = ("#" + cleanedName + "_" + CreateUniqueSuffix());
							break;
						case TempTableEnum.legacyTableInTempDbGlobal:
							actualName = ("##" + cleanedName);
							break;
						case TempTableEnum.legacyTableInTempDbGlobalUnique:
							actualName = ("##" + cleanedName + "_" + CreateUniqueSuffix());
							break;
					}
				}
				return actualName;
			}
		}

		private string TableNameActualFullInternal
		{
			get
			{
				return (DatabasePrefix + TableNameActualInternal);
			}
		}

		public bool IsLegacyTable
		{
			get
			{
				return isLegacy;
			}
		}

		/// <summary>
		/// Tables kept in tempdb need the "tempdb.." prefix so that OBJECT_ID can find them.
		/// </summary>
		public string DatabasePrefix
		{
			get
			{
				switch (tempTableType)
				{
					case TempTableEnum.tableInTempDbPrivate:
					case TempTableEnum.tableInTempDbPrivateUnique:
					case TempTableEnum.legacyTableInTempDbGlobal:
					case TempTableEnum.legacyTableInTempDbGlobalUnique:
						return ("tempdb..");
					default:
						return (string.Empty);
				}
			}
		}

		public string NameOriginal
		{
			get
			{
				return originalName;
			}
		}

		public string Name
		{
			get
			{
				return TableNameActualInternal;
			}
		}

		public string NameFull
		{
			get
			{
				return TableNameActualFullInternal;
			}
		}

		public TempTableEnum TableType
		{
			get
			{
				return tempTableType;
			}
		}

		public bool IsProtected
		{
			get
			{
				return isProtectedTable;
			}
		}

		/// <summary>
		/// OBJECT_ID uses the full name with the tempdb prefix, while DROP TABLE uses the bare
		/// name.
		/// </summary>
		private string SqlDeleteIfExist
		{
			get
			{
				StringBuilder sb = new StringBuilder(256);
				sb.Append("IF OBJECT_ID ('");
				sb.Append(NameFull);
				sb.Append("') IS NOT NULL DROP TABLE ");
				sb.Append(Name);
				return sb.ToString();
			}
		}

		private string BuildLegacyCreateSql(string definition)
		{
			if (IsSelectStatement(definition))
			{
				return definition;
			}
			else
			{
				if (definition.Length > 0)
				{
					if (IsCreateStatement(definition))
						return definition.Replace(TableObjectTag, NameFull);
					else
					{
						// The first character that is not blank must be "(".
						if (!definition.TrimStart().StartsWith("("))
							throw new Exception("Ogiltig syntax för och skapa fråga");
						return "CREATE TABLE " + NameFull + definition;
					}
				}
				else
				{
					return String.Empty;
				}
			}
		}

		/// <summary>
		/// Emits one column per line with a comma after every line but the last.
		/// </summary>
		private string BuildCreateSql(TempDataColumns columns)
		{
			string separator = ",";
			StringBuilder sb = new StringBuilder(256);
			sb.AppendLine("CREATE TABLE " + NameFull + "(");
			for (int i = 0; i < columns.Count; i++)
			{
				DataColumn dc = columns[i];
				if (i == columns.Count - 1)
					separator = "";
				sb.AppendLine(GetColumnDefinition(dc) + separator);
			}
			sb.Append(")");
			return sb.ToString();
		}

		private static string GetColumnDefinition(DataColumn column)
		{
			string notnull = (column.AllowDBNull ? "NULL" : "NOT NULL");
			String datatype = String.Empty, collate = String.Empty;
			if (column.ColumnName == "")
				throw new ArgumentException(String.Format("Namn saknas på kolumn {0}", column.Ordinal));

			if (column is TempDataColumnBase)
			{
				return column.ToString();
			}
			else if (column.DataType == typeof(string))
			{
				// A string column without a length is set to 255, and this changes the caller's
				// DataColumn.
				if (column.MaxLength == -1) column.MaxLength = 255;
				if (column.MaxLength == 1)
					datatype = "CHAR(1)";
				else
					datatype = "VARCHAR(" + column.MaxLength + ")";
				// COLLATE database_default keeps temp table text columns comparable with the
				// current database's columns.
				collate = " COLLATE database_default ";
			}
			else if (column.DataType == typeof(short))
				datatype = "SMALLINT";
			else if (column.DataType == typeof(Int32))
				datatype = "INT";
			// The widest precision with ten decimals, so fractions are kept.
			else if (column.DataType == typeof(decimal))
				datatype = "DECIMAL(38,10)";
			else if (column.DataType == typeof(DateTime))
				datatype = "DATETIME";
			else
				throw new ArgumentException(String.Format("Kunde inte bestämma datatyp för kolumnen {0} värde {1}", column.ColumnName, column.GetType().ToString()));
			return column.ColumnName + " " + datatype + collate + " " + notnull;
		}

		/// <summary>
		/// Skapar en tabell med specifierat namn och vilkor som finns angivet i TableDefinition.
		/// </summary>
		/// <param name="TableDefinition"></param>
		/// <remarks>
		/// Skapar tabell med faktiska namnet. 
		/// </remarks>

		public void CreateTable(TempDataColumns columns, bool allowOverwrite)
		{
			// Checked before anything is sent to the database.
			if (columns == null)
				throw new ArgumentException(String.Format("Kolumninformation för tabellen {0} saknas", originalName));
			if (originalName == String.Empty)
				throw new ArgumentException("Temptabell kan inte skapas, namn är inte giltigt");

			columns.buildFromSelect(connection);

			// An existing table is kept unless allowOverwrite is set; in that case it is dropped
			// and created again.
			if (isCreated)
			{
				//tidigare skapad, skriv inte över men go!
				if (!allowOverwrite)
					return;
				//if it's equal, who care? or if we should not overwrite... shortcut this!
				if (columns.Equals(dataColumns) && (!allowOverwrite))
					return;
			}
			//ok spara undan dessa columns också
			dataColumns = columns;
			isLegacy = false;

			// Drop first so that creating the table again does not fail because it already exists.
			connection.ExecSQL(SqlDeleteIfExist, false);
			connection.ExecSQL(BuildCreateSql(dataColumns), false);
			isCreated = true;
		}
		/// <summary>
		/// Skapa temptabellen med kolumnerna angivet när tabellen skapades initialt eller med antagande om datatyper
		/// Om det inte går så görs inte tempoparationen men temptabellen finns.
		/// </summary>
		public void CreateTable()
		{
			CreateTable(dataColumns, false);
		}

		public void DeleteTable()
		{
			if (isCreated && (connection != null))
			{
				connection.ExecSQL(SqlDeleteIfExist, false);
				isCreated = false;
			}
		}

		/// <summary>
		/// Skapa temptabellen genom att antingen köra temptabellens skapa kommando eller en fri select fråga
		/// </summary>
		/// <param name="tableDefinition">Skall endera startas med CREATE eller ett select ... from satement</param>
		public void CreateTableLegacy(string tableDefinition)
		{
			CreateTableLegacy(tableDefinition, false);
		}

		public void CreateTableLegacy(string tableDefinition, bool allowOverwrite)
		{
			tableDefinition = PrepareTableDefinition(tableDefinition);
			// Running the same definition again without overwrite is skipped; the stored one has
			// the name in place, so the two are compared after PrepareTableDefinition.
			if (legacyDefinition == tableDefinition && (!allowOverwrite) && isCreated)
				return;
			connection.ExecSQL(SqlDeleteIfExist, false);
			string sql = BuildLegacyCreateSql(tableDefinition);
			connection.ExecSQL(sql, true);
			// An empty definition makes an empty statement, so the table does not count as
			// created.
			if (sql.Length > 0)
			{
				isCreated = true;
			}
			legacyDefinition = tableDefinition;
		}

		private string CreateUniqueSuffix()
		{
			return (Guid.NewGuid().ToString().Replace('-', '_'));
		}

		/// <summary>
		/// Ser till att temptabell namnet finns med i CREATE temptabel eller 
		/// bestäms temp tabell namnet med hjälp av CREATE kommandot
		/// </summary>
		/// <param name="tableDefinition"></param>
		/// <returns></returns>
		internal string PrepareTableDefinition(string tableDefinition)
		{
			// With a known name, the placeholder is replaced by the bare name; with no name, the
			// name is taken from the statement.
			if (originalName.Length > 0)
			{
				return tableDefinition.Replace(TableObjectTag, Name);
			}
			else if (IsCreateStatement(tableDefinition))
			{									// temp tabellen namn saknas 
				return ExtractNameFromCreate(tableDefinition);
			}
			else if (IsSelectStatement(tableDefinition))
				return ExtractNameFromSelectInto(tableDefinition);
			else
				return tableDefinition;
		}


		// Get temp table name from SELECT into #tmp 
		private string ExtractNameFromSelectInto(string statement)
		{
			// Only the search for INTO uses the upper-cased copy; the name is replaced by the
			// placeholder, as in ExtractNameFromCreate.
			string ret = NormalizeWhitespace(statement);
			int start = ret.ToUpper().IndexOf(" INTO ");
			// This throws if INTO is missing; the name ends at a space or at the end of the text.
			if (start < 1)
				throw new ArgumentException("Kunde inte lokalisera tabellnamn i tabelldefinitionen");
			start += " INTO ".Length;
			int end = ret.IndexOf(" ", start);
			if (end < 0) end = ret.Length;
			originalName = ret.Substring(start, end - start);
			return ret.Substring(0, start) + TableObjectTag + ret.Substring(end);
		}

		// Get temp table name from CREATE TABLE #tmp
		private string ExtractNameFromCreate(string statement)
		{
			// The third word (after CREATE and TABLE) is taken as the name and replaced by the
			// placeholder; the name ends at a blank or "(". Text with fewer than three words, or
			// nothing after the name, throws.
			bool searching = true;
			int index = -1;
			int nameStart = 0, nameEnd = 0;
			int wordCount = 0;
			String previous = string.Empty, current = string.Empty;
			string text = NormalizeWhitespace(statement);
			while (searching)
			{
				index++;
				current = text.Substring(index, 1);
				if (current != " ")
				{
					if (previous == " " || previous == string.Empty)
						wordCount++;
				}
				previous = current;
				if (wordCount == 3)
				{
					nameStart = index;
					searching = false;
				}
			}
			nameEnd = text.IndexOfAny(new[] { ' ', '(' }, index);
			originalName = text.Substring(nameStart, nameEnd - nameStart);
			text = text.Substring(0, nameStart) + TableObjectTag + text.Substring(nameEnd);
			return text;
		}

		private string NormalizeWhitespace(string statement)
		{
			string ret = statement.Replace('\r', ' ');
			ret = ret.Replace('\n', ' ');
			ret = ret.Replace('\t', ' ');
			return ret;
		}

		//Check if argument is a CREATE statement 
		private bool IsCreateStatement(string statement)
		{
			return StartsWithKeyword(statement, "CREATE");
		}
		//Check if argument is a SELECT statement 
		private bool IsSelectStatement(string statement)
		{
			return StartsWithKeyword(statement, "SELECT");
		}

		/// <summary>
		/// Leading whitespace is ignored and the match does not depend on case; "SELECTED" also
		/// matches "SELECT".
		/// </summary>
		private bool StartsWithKeyword(string statement, string keyword)
		{
			string test = statement.Trim();
			if (test.Length < keyword.Length)
				return false;
			test = test.Substring(0, keyword.Length).ToUpper();
			return (test == keyword.ToUpper());
		}


		#region IDisposable Members

		/// <summary>
		/// Note. The Temp Table will remain if it has been created within a child transaction. That's because you're not allowed to delete temp tables which are created outside the current transaction context. It's ok though, just as we don't dispose until the widget gets garbage collected completely, the db gets recreated and the sp_ procedure running in the db removes the temp table.... not constantly, so don't add it even if you might do it in this function...
		/// </summary>
		void IDisposable.Dispose()
		{
			try
			{
				DeleteTable();
			}
			finally
			{
				// Only a connection that this table opened is disposed, also when the drop fails;
				// a shared one is simply released.
				if (ownsConnection)
				{
					if (connection != null)
					{
						((IDisposable)connection).Dispose();
					}
				}
				connection = null;
			}
		}

		#endregion
	}


	/// <summary>
	/// Summary description for TempDataColumnBase.
	/// </summary>
	public class TempDataColumnBase : DataColumn
	{
		TempTableDataTypes columnDataType;
		int columnPrecision, columnScale;

		/// <summary>
		/// Precision and scale only apply to decimals; the other types use 0.
		/// </summary>
		public TempDataColumnBase(string columnName, TempTableDataTypes dataType, int maxLength, int precision, int scale, bool allowDBNull)
			: base(columnName)
		{
			columnDataType = dataType;
			columnPrecision = 0;
			switch (dataType)
			{
				case TempTableDataTypes.dtUnknown:
				case TempTableDataTypes.dtVarchar:
				case TempTableDataTypes.dtChar:
				case TempTableDataTypes.dtInt:
					columnScale = 0;
					break;
				case TempTableDataTypes.dtDecimal:
					columnPrecision = precision;
					columnScale = scale;
					break;
			}
			this.MaxLength = maxLength;
			this.AllowDBNull = allowDBNull;
		}

		public override string ToString()
		{
			return (SqlDataTypeFull);
		}

		/// <summary>
		/// An empty result (an unmapped type) gives a line with no column name or nullability.
		/// </summary>
		private string SqlDataTypeFull
		{
			get
			{
				if (columnDataType == TempTableDataTypes.dtUnknown)
					throw new ArgumentException(String.Format("Datatyp är inte initierad för kolumnen {0}", ColumnName));
				string tmp = string.Empty;
				switch (columnDataType)
				{
					case TempTableDataTypes.dtChar:
						tmp = "CHAR(" + MaxLength + ")";
						break;
					case TempTableDataTypes.dtVarchar:
						tmp = "VARCHAR(" + MaxLength + ")";
						break;
					case TempTableDataTypes.dtInt:
						tmp = "INT";
						break;
					case TempTableDataTypes.dtSmallInt:
						tmp = "SMALLINT";
						break;
					case TempTableDataTypes.dtDecimal:
						tmp = String.Format("DECIMAL({0},{1})", columnPrecision, columnScale);
						break;
					case TempTableDataTypes.dtDateTime:
						tmp = "DATETIME";
						break;
					default:
						tmp = String.Empty;
						break;
				}
				if (tmp != string.Empty)
				{
					string n = (AllowDBNull ? "NULL" : "NOT NULL");

					string collation = ((columnDataType == TempTableDataTypes.dtChar) || (columnDataType == TempTableDataTypes.dtVarchar)) ? " COLLATE database_default " : string.Empty;
					tmp = ColumnName + " " + tmp + collation + " " + n;
				}
				return tmp;
			}
		}

	}
}
