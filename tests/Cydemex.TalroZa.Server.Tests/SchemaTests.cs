/*
 * Tests the table, view, column, key, foreign key and procedure metadata that a connection reads
 * from the database schema. Database builds a parent table with a two-column key declared in (B,
 * A) order, a child table that references it, a table without a key and a view. Each test reads
 * this schema through the connection's info collections and checks the result.
 */
using System.Data;
using System.Linq;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 4: schema metadata.</summary>
    public class SchemaTests
    {
        /// <summary>
        /// PARENT's key is declared as (B, A), the reverse of the column order. This lets the tests
        /// see whether key and foreign key columns follow the declaration or the table layout.
        /// </summary>
        private static TestDatabase Database()
        {
            return new TestDatabase(
                "CREATE TABLE PARENT (A int NOT NULL, B smallint NOT NULL, NAME nvarchar(30) NULL, CODE char(3) NULL, " +
                "PRICE decimal(8,3) NULL, CREATED datetime NOT NULL DEFAULT getdate(), FLAG bit NULL, BLOB varbinary(100) NULL, " +
                "CONSTRAINT PK_PARENT PRIMARY KEY (B, A))",
                "CREATE TABLE CHILD (ID int IDENTITY(1,1) PRIMARY KEY, PA int NOT NULL, PB smallint NOT NULL, " +
                "FOREIGN KEY (PB, PA) REFERENCES PARENT (B, A))",
                "CREATE TABLE NOKEY (X varchar(10) NULL)",
                "CREATE VIEW PARENTVIEW AS SELECT A, NAME FROM PARENT");
        }

        [Fact]
        public void TablesAndViewsAreListedApart()
        {
            using (var db = Database())
            {
                DbTableInfos tables = db.Connection.TableInfos;
                // The script creates three tables but six are counted, so the others already exist
                // in the database. The view is not among them.
                Assert.Equal(6, tables.Count);
                Assert.Contains("CHILD", tables.Keys.Cast<string>());
                Assert.True(tables.Contains("PARENT"));
                // Views sit only in ViewInfos, while GetTableInfo searches both tables and views
                // and returns null for an unknown name.
                Assert.Null(db.Connection.TableInfos["PARENTVIEW"]);
                Assert.Equal(DbTableType.View, db.Connection.ViewInfos["PARENTVIEW"].TableType);
                Assert.Equal(DbTableType.View, db.Connection.GetTableInfo("PARENTVIEW").TableType);
                Assert.Null(db.Connection.GetTableInfo("UNKNOWN"));

                // A newly opened connection loads its own infos, and a lower-case name still finds
                // the table under its stored upper-case name.
                DbTableInfos fresh = new DbCoreConnection(db.Folder, "db1", "sa", "").TableInfos;
                Assert.Equal("CHILD", fresh["child"].TableName);
                Assert.Equal(6, fresh.Count);
                Assert.Equal("PARENT", fresh["parent"].TableName);
            }
        }

        [Fact]
        public void ColumnsCarryTypeSizeDefaultAndIdentity()
        {
            using (var db = Database())
            {
                DbColumns columns = db.Connection.GetTableInfo("PARENT").Columns;
                Assert.Equal(DbType.Int32, columns[0].DbType);
                Assert.Equal(DbType.Int16, columns[1].DbType);
                // Column types are widened: smallint maps to DbInteger and, below, decimal maps to
                // DbDouble, while DbType keeps the exact type.
                Assert.Equal(ColumnTypes.DbInteger, columns[1].ColumnType);
                Assert.Equal(DbType.String, columns[2].DbType);
                Assert.Equal(30, columns[2].Size);
                Assert.Equal(DbType.AnsiStringFixedLength, columns[3].DbType);
                Assert.Equal(DbType.Decimal, columns[4].DbType);
                Assert.Equal(ColumnTypes.DbDouble, columns[4].ColumnType);
                Assert.Equal(8, columns[4].Precision);
                Assert.Equal(3, columns[4].Scale);
                Assert.Equal(ColumnTypes.DbDateTime, columns[5].ColumnType);
                Assert.True(columns[5].HasDefault);
                // DefaultValue is the server's text of the default expression, with its
                // parentheses.
                Assert.Equal("(getdate())", columns[5].DefaultValue);
                Assert.False(columns[4].HasDefault);
                Assert.Equal(ColumnTypes.DbBoolean, columns[6].ColumnType);
                Assert.Equal(ColumnTypes.DbBinary, columns[7].ColumnType);
                Assert.False(columns[0].IsAutoIncremental);

                DbColumns child = db.Connection.GetTableInfo("CHILD").Columns;
                Assert.True(child[0].IsAutoIncremental);
                Assert.Equal(DbType.AnsiString, db.Connection.GetTableInfo("NOKEY").Columns[0].DbType);
            }
        }

        [Fact]
        public void PrimaryKeysComeInKeyOrder()
        {
            using (var db = Database())
            {
                // The indexes follow the key order (B, A), so B at column 1 comes first.
                Assert.Equal(new[] { 1, 0 }, db.Connection.GetTableInfo("PARENT").PrimaryKeyColumns);
                // A table without a key gives null, while the view gives an empty list.
                Assert.Null(db.Connection.GetTableInfo("NOKEY").PrimaryKeyColumns);
                Assert.Empty(db.Connection.GetTableInfo("PARENTVIEW").PrimaryKeyColumns);
            }
        }

        [Fact]
        public void DependentTablesGiveTheColumnPairs()
        {
            using (var db = Database())
            {
                db.Connection.ExecSQL("CREATE TABLE TWICE (PA1 int NOT NULL, PB1 smallint NOT NULL, PA2 int NOT NULL, PB2 smallint NOT NULL, " +
                    "FOREIGN KEY (PB1, PA1) REFERENCES PARENT (B, A), FOREIGN KEY (PB2, PA2) REFERENCES PARENT (B, A))", false);
                DbDependentTables dependents = db.Connection.GetTableInfo("PARENT").DependentTables;
                // TWICE references PARENT twice but appears as one dependent entry holding all
                // four column pairs, giving two entries in all with CHILD.
                Assert.Equal(2, dependents.Count);
                Assert.Equal("TWICE", dependents[1].FKTableName);
                Assert.Equal(4, dependents[1].ConstraintColumns.Count);
                Assert.Equal("CHILD", dependents[0].FKTableName);
                // Each pair reads as parent column to child column in the order the foreign key
                // declares them.
                Assert.Equal(new[] { "B:PB", "A:PA" }, dependents[0].ConstraintColumns.Select(p => p.PKColumnName + ":" + p.FKColumnName));
                Assert.Equal(0, db.Connection.GetTableInfo("CHILD").DependentTables.Count);
            }
        }

        [Fact]
        public void ProcedureInfosHoldTheProceduresAndTheirParameters()
        {
            using (var db = Database())
            {
                DbProcedureInfos procedures = db.Connection.ProcedureInfos;
                // The script creates no procedures, so the five counted and the one looked up
                // already exist in the database. The lookup name includes the ";1" suffix.
                Assert.Equal(5, procedures.Count);
                DbProcedureParameter[] parameters = procedures["spiDbLockExtendTimeout;1"].Parameters;
                // The return value is listed as the first parameter, ahead of the declared ones.
                Assert.Equal(new[] { "@RETURN_VALUE", "@LOCK_ID", "@LOCK_EXPIRES_TIMEOUT" }, parameters.Select(p => p.Name));
                Assert.Equal(DbProcedureParameter.DbParameterDirection.ReturnValue, parameters[0].Direction);
                Assert.Equal(DbProcedureParameter.DbParameterDirection.Input, parameters[1].Direction);
                Assert.Equal(ColumnTypes.DbString, parameters[1].ColumnType);
                Assert.Equal(ColumnTypes.DbInteger, parameters[2].ColumnType);
            }
        }
    }
}
