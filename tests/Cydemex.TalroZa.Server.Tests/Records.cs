/*
 * Supplies the typed classes the tests load through. TableFactory describes any test table by
 * name, identity column index and column names, and creates TableRecordset and TableRecord
 * instances for the base factory. TableRecordset and TableRecord only forward their constructors
 * to the generic DbRecordset and DbRecord bases. Item holds the ITEM table's CREATE statement,
 * column index constants that match its column order, a factory for it, and helpers to insert rows
 * and read NAME values back.
 */
using System.Collections;
using System.Data;
using System.Linq;
using Cydemex.TalroZa.Server.DbCore;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>
    /// Record factory of a test table, in the form the server generates per table: table name,
    /// schema "dbo", column names, identity column and SelectMax; each CreateDbRecordset overload
    /// calls the matching DbRecordset constructor.
    /// </summary>
    public class TableFactory : DbRecordFactory<TableRecordset, TableRecord>
    {
        /// <summary>
        /// The column names get their indexes in the order they are passed, and identityColumn is
        /// one of those indexes (Item passes ID, which is 0).
        /// </summary>
        public TableFactory(DbCoreConnection connection, string table, int identityColumn, params string[] columns)
            : base(connection)
        {
            m_Schema = "dbo";
            m_TableName = table;
            m_Columns = columns;
            m_IdentityColumn = identityColumn;
        }

        public DbTableType Type
        {
            set { m_TableType = value; }
        }

        public override DbRecord CreateDbRecord(DbRecordset recordset)
        {
            return new TableRecord(recordset);
        }

        /// <summary>
        /// Passes the reader row and its loaded-column bits on to TableRecord, which hands both to
        /// the DbRecord base.
        /// </summary>
        public override DbRecord CreateDbRecord(DbRecordset recordset, IDataRecord rec, BitArray loadedColumns)
        {
            return new TableRecord(recordset, rec, loadedColumns);
        }

        /// <summary>
        /// Every override passes false as the bool argument of TableRecordset and passes its other
        /// arguments on in the same order.
        /// </summary>
        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, object[] conditions, object[] orderBy)
        {
            return new TableRecordset(recordFactory, conditions, orderBy, false);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, DbSqlStatement sqlStatement, DataConnection existingDataConnection)
        {
            return new TableRecordset(recordFactory, sqlStatement, existingDataConnection, false);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, CVal[] conditions, OBVal[] orderBy)
        {
            return new TableRecordset(recordFactory, conditions, orderBy, false);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, string whereSql, string orderBy)
        {
            return new TableRecordset(recordFactory, whereSql, orderBy, false);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, DbRecordset.CreateEmptyFlags emptyFlags)
        {
            return new TableRecordset(recordFactory, emptyFlags, false);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, string whereSql, string orderBy, params DbParam[] prms)
        {
            return new TableRecordset(recordFactory, whereSql, orderBy, false, prms);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int PageNumber, int PageSize, string WhereSQL, string OrderBySQL, params DbParam[] Params)
        {
            return new TableRecordset(recordFactory, PageNumber, PageSize, WhereSQL, OrderBySQL, false, Params);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int[] Columns, string FreeSQL, params DbParam[] Params)
        {
            return new TableRecordset(recordFactory, Columns, FreeSQL, false, Params);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int[] Columns, string FreeSQL, string OrderBy, DbParam[] Params)
        {
            // This overload builds the SQL itself. For example, FreeSQL "NAME = @N" with OrderBy
            // "ID" becomes SELECT {COLUMNS} FROM {TABLE} WHERE NAME = @N ORDER BY ID.
            return new TableRecordset(recordFactory, Columns, "SELECT {COLUMNS} FROM {TABLE} WHERE " + FreeSQL + " ORDER BY " + OrderBy, false, Params);
        }

        public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBySQL, params DbParam[] Params)
        {
            return new TableRecordset(recordFactory, PageNumber, PageSize, Columns, joinType, TableJoin, FreeSQL, OrderBySQL, false, Params);
        }

        public override DbRecordFactory CreateCopy(DbCoreConnection connection)
        {
            // The copy keeps the table, identity index and columns, and the object initializer
            // carries SelectMax over to it.
            return new TableFactory(connection, m_TableName, m_IdentityColumn, m_Columns) { SelectMax = SelectMax };
        }
    }

    /// <summary>
    /// The generic arguments tie the three classes together: the factory is typed on TableRecordset
    /// and TableRecord, the recordset on TableRecord, and the record on TableRecordset.
    /// </summary>
    public class TableRecordset : DbRecordset<TableRecord>
    {
        public TableRecordset(DbRecordFactory f, object[] c, object[] o, bool l) : base(f, c, o, l) { }
        public TableRecordset(DbRecordFactory f, DbSqlStatement s, DataConnection d, bool l) : base(f, s, d, l) { }
        public TableRecordset(DbRecordFactory f, CVal[] c, OBVal[] o, bool l) : base(f, c, o, l) { }
        public TableRecordset(DbRecordFactory f, string w, string o, bool l) : base(f, w, o, l) { }
        public TableRecordset(DbRecordFactory f, CreateEmptyFlags e, bool l) : base(f, e, l) { }
        public TableRecordset(DbRecordFactory f, string w, string o, bool l, params DbParam[] p) : base(f, w, o, l, p) { }
        public TableRecordset(DbRecordFactory f, int n, int s, string w, string o, bool l, params DbParam[] p) : base(f, n, s, w, o, l, p) { }
        public TableRecordset(DbRecordFactory f, int[] c, string q, bool l, params DbParam[] p) : base(f, c, q, l, p) { }
        public TableRecordset(DbRecordFactory f, int n, int s, int[] c, DbJoinTypeEnum j, string t, string q, string o, bool l, params DbParam[] p)
            : base(f, n, s, c, j, t, q, o, l, p) { }
    }

    public class TableRecord : DbRecord<TableRecordset>
    {
        public TableRecord(DbRecordset recordset) : base(recordset) { }
        public TableRecord(DbRecordset recordset, IDataRecord rec, BitArray loadedColumns) : base(recordset, rec, loadedColumns) { }
    }

    /// <summary>The test table ITEM and its factory; ID is an IDENTITY column, so SelectMax is off.</summary>
    public static class Item
    {
        /// <summary>
        /// The column order must match the index constants below and the names in Factory. CREATED
        /// has a database default, so an insert may leave it out.
        /// </summary>
        public const string Create =
            "CREATE TABLE ITEM (ID int IDENTITY(1,1) PRIMARY KEY, NAME varchar(40) NOT NULL, AMOUNT decimal(10,2) NULL, " +
            "CREATED datetime NOT NULL DEFAULT getdate(), ACTIVE bit NULL, DATA varbinary(1000) NULL, CATEGORY int NULL)";
        /// <summary>
        /// These are indexes into the factory's column list, used with the GetAs and SetAs calls.
        /// </summary>
        public const int ID = 0, NAME = 1, AMOUNT = 2, CREATED = 3, ACTIVE = 4, DATA = 5, CATEGORY = 6;

        public static TableFactory Factory(DbCoreConnection connection)
        {
            return new TableFactory(connection, "ITEM", ID, "ID", "NAME", "AMOUNT", "CREATED", "ACTIVE", "DATA", "CATEGORY") { SelectMax = false };
        }

        /// <summary>The NAME of each record, in order.</summary>
        public static string[] Names(DbRecordsetBase records)
        {
            // Accepts any DbRecordsetBase by casting each enumerated item to DbRecord and reading
            // its NAME column.
            return records.Cast<DbRecord>().Select(r => r.GetAsString(NAME)).ToArray();
        }

        /// <summary>Rows (NAME, CATEGORY) inserted with plain SQL.</summary>
        public static void Insert(DbCoreConnection connection, params object[] nameCategory)
        {
            // Arguments come in name, category pairs, so an odd count fails at nameCategory[i +
            // 1]. AMOUNT is i * 1.25, where i is the even argument offset, which gives 0, 2.5, 5
            // and so on. A DBNull category is stored as NULL, as the condition test relies on.
            for (int i = 0; i < nameCategory.Length; i += 2)
                connection.ExecSQL("INSERT INTO ITEM (NAME, AMOUNT, CATEGORY) VALUES (@N, @A, @C)", false,
                    new DbParam("N", ColumnTypes.DbString, nameCategory[i]),
                    new DbParam("A", ColumnTypes.DbDouble, i * 1.25),
                    new DbParam("C", ColumnTypes.DbInteger, nameCategory[i + 1]));
        }
    }
}
