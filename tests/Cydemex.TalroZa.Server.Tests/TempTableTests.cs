/*
 * Exercises TempTable and TempTableHandler. Tables are built from typed column objects, from
 * TempDataColumns or from a select, in the private, private-unique and legacy-in-database kinds.
 * The tests also cover how the handler names, recreates, finds and drops its tables. Private
 * tables live on a connection of their own, reached through table.Connection or
 * handler.Connection, so queries on them go through that connection. The test database's main
 * connection cannot see them. Disposing a table clears its Connection and leaves that connection
 * closed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.TempTables;
using Cydemex.TalroZa.Server.Transactions;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 12: temp tables.</summary>
    public class TempTableTests
    {
        /// <summary>
        /// Runs count(*) on the given connection. It checks row counts, and by throwing it shows
        /// that a table no longer exists.
        /// </summary>
        private static int Count(DataConnection connection, string table)
        {
            return Convert.ToInt32(connection.ExecuteScalar("select count(*) from " + table, false));
        }

        [Fact]
        public void APrivateTempTableLivesOnItsOwnConnection()
        {
            using (var db = new TestDatabase())
            {
                // Each column class maps to one SQL type. The asserts below read back the char
                // value, the smallint type, the decimal value and the datetime.
                TempTable table = new TempTable(db.Connection, "work", TempTableEnum.tableInTempDbPrivate,
                    new TempTableColumnVarChar("NAME", 20), new TempTableColumnChar("CODE", 2), new TempTableColumnInt("N", false),
                    new TempTableColumnSmallInt("S"), new TempTableColumnDecimal("D", 8, 2), new TempTableColumnDateTime("T"));
                Assert.Equal("#work", table.Name);
                Assert.Equal("tempdb..#work", table.NameFull);
                // The insert must go through table.Connection, because #work exists only on that
                // session.
                table.Connection.ExecSQL("INSERT INTO #work (NAME, CODE, N, S, D, T) VALUES ('a', 'xy', 1, 2, 3.5, @T)", false,
                    new DbParam("T", ColumnTypes.DbDateTime, new DateTime(2020, 1, 2)));
                DbRecordset rs = table.Connection.GetRecordset("select NAME, CODE, N, S, D, T from #work", false);
                Assert.Equal("xy", rs[0].GetAsString(1));
                Assert.Equal(DbType.Int16, rs.Columns[3].DbType);
                Assert.Equal(3.5, rs[0].GetAsDouble(4));
                Assert.Equal(new DateTime(2020, 1, 2), rs[0].GetAsDateTime(5));
                // SQL Server error 208 means an invalid object name: the main connection does not
                // see #work.
                Assert.Equal(208, Assert.Throws<SqlException>(() => db.Connection.ExecuteScalar("select count(*) from #work", false)).Number);

                // The connection is kept aside before Dispose, because Dispose sets
                // table.Connection to null; the kept object is then checked for the Closed state.
                DataConnection connection = table.Connection;
                ((IDisposable)table).Dispose();
                Assert.Null(table.Connection);
                Assert.Equal(ConnectionState.Closed, connection.F38EF0A3BBEE4b88B03A638F2D938EE3.State);
            }
        }

        [Fact]
        public void PlainColumnsUniqueNamesAndRealTables()
        {
            using (var db = new TestDatabase())
            {
                TempDataColumns columns = new TempDataColumns();
                // A length of -1 leaves the string length to the table code, and after creation
                // MaxLength reads 255.
                columns.AddColumn("S", typeof(string), -1);
                columns.AddColumn("H", typeof(short), -1);
                columns.AddColumn("I", typeof(int), -1);
                columns.AddColumn("M", typeof(decimal), -1);
                columns.AddColumn("W", typeof(DateTime), -1);
                // The unique kind appends a suffix to the name: '#u_' plus 36 more characters, 39
                // in all.
                TempTable unique = new TempTable(db.Connection, "u", TempTableEnum.tableInTempDbPrivateUnique, columns);
                Assert.StartsWith("#u_", unique.Name);
                Assert.Equal(39, unique.Name.Length);
                Assert.Equal(255, columns[0].MaxLength);
                DbColumns made = unique.Connection.GetRecordset("select * from " + unique.Name, false).Columns;
                // The column types map as follows: string to AnsiString, short to Int16, int to
                // Int32, decimal to Decimal and DateTime to DateTime. The decimal column gets
                // scale 10.
                Assert.Equal(new[] { DbType.AnsiString, DbType.Int16, DbType.Int32, DbType.Decimal, DbType.DateTime },
                    new[] { made[0].DbType, made[1].DbType, made[2].DbType, made[3].DbType, made[4].DbType });
                Assert.Equal(10, made[3].Scale);

                // legacyTableInDb makes an ordinary table, so the main connection can count its
                // rows. Dispose drops it, and the SqlException that follows confirms it is gone.
                TempTable real = new TempTable(db.Connection, "REALTEMP", TempTableEnum.legacyTableInDb, new TempTableColumnInt("A"));
                real.Connection.ExecSQL("INSERT INTO REALTEMP (A) VALUES (1)", false);
                Assert.Equal(1, Convert.ToInt32(db.Connection.ExecuteScalar("select count(*) from REALTEMP", false)));
                ((IDisposable)real).Dispose();
                Assert.Throws<SqlException>(() => db.Connection.ExecuteScalar("select count(*) from REALTEMP", false));
            }
        }

        [Fact]
        public void ColumnsCanComeFromASelect()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                // Columns are taken from the select's result, so names, types and NAME's size of
                // 40 are copied from ITEM.
                TempTable table = new TempTable(db.Connection, "sel", TempTableEnum.tableInTempDbPrivate, new TempDataColumns("select ID, NAME, CREATED from ITEM"));
                Assert.Equal(new[] { "ID", "NAME", "CREATED" }, new[] { table.DataColumns[0].ColumnName, table.DataColumns[1].ColumnName, table.DataColumns[2].ColumnName });
                DbColumns made = table.Connection.GetRecordset("select * from #sel", false).Columns;
                Assert.Equal(DbType.Int32, made[0].DbType);
                Assert.Equal(DbType.AnsiString, made[1].DbType);
                Assert.Equal(40, made[1].Size);
                Assert.Equal(DbType.DateTime, made[2].DbType);
            }
        }

        [Fact]
        public void TheHandlerCreatesFindsAndDeletesItsTables()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2);
                TempTableHandler handler = new TempTableHandler(db.Connection);
                TempDataColumns columns = new TempDataColumns(new TempDataColumnBase[] { new TempTableColumnInt("A") });
                // The name is trimmed, upper-cased and prefixed with '#', so ' first ' becomes
                // '#FIRST'.
                TempTable first = handler.CreateTable(" first ", TempTableEnum.tableInTempDbPrivate, columns, false, false);
                Assert.Equal("#FIRST", first.Name);
                // Even after this call, first stays the ActiveTempTable.
                handler.CreateTable("second", TempTableEnum.tableInTempDbPrivate, columns, true, false);
                Assert.Same(first, handler.ActiveTempTable);

                handler.Connection.ExecSQL("INSERT INTO #FIRST (A) VALUES (1)", false);
                // Creating FIRST again with the last argument false keeps the existing table and
                // its row. With true, the next call leaves the table empty.
                handler.CreateTable("FIRST", TempTableEnum.tableInTempDbPrivate, columns, false, false);
                Assert.Equal(1, Count(handler.Connection, "#FIRST"));
                handler.CreateTable("FIRST", TempTableEnum.tableInTempDbPrivate, columns, false, true);
                Assert.Equal(0, Count(handler.Connection, "#FIRST"));

                // A bare column list is turned into a CREATE TABLE, and %%OBJECT%% in a full
                // statement takes the table name. Both tables start with no rows.
                handler.CreateTempTableLegacy("L1", " (A int)");
                handler.CreateTempTableLegacy("L2", "CREATE TABLE %%OBJECT%% (B int)");
                // A select ... into statement names the table by its target, so '#sel' becomes
                // '#SEL'. It also fills the table, here with the one ITEM row whose CATEGORY is 1.
                TempTable selected = handler.CreateTempTableLegacy("select NAME into #sel from ITEM where CATEGORY = 1", TempTableEnum.tableInTempDbPrivate);
                Assert.Equal("#SEL", selected.Name);
                Assert.Equal(1, Count(handler.Connection, "#SEL"));
                Assert.Equal(0, Count(handler.Connection, "#L1") + Count(handler.Connection, "#L2"));

                // The handler now holds five tables in creation order: #FIRST, #SECOND, #L1, #L2,
                // #SEL. The index checks below rely on that order.
                Assert.Equal(5, handler.Count);
                Assert.Same(selected, handler.Find("#SEL"));
                // Find compares names case-sensitively, so '#sel' does not match '#SEL'.
                Assert.Null(handler.Find("#sel"));
                Assert.Same(first, handler.FindByOriginalName("FIRST"));
                Assert.Equal("#SECOND", handler.ItemName(1));
                Assert.Same(selected, handler[4]);

                // Deleting index 1, which is #SECOND, returns false. Deleting by object returns
                // true and really drops #FIRST.
                Assert.False(handler.DeleteTable(1));
                Assert.True(handler.DeleteTable(first));
                Assert.Throws<SqlException>(() => Count(handler.Connection, "#FIRST"));
                // DeleteTables reports 3 tables dropped. One table, #SECOND, stays registered and
                // still answers count(*).
                Assert.Equal(3, handler.DeleteTables());
                Assert.Equal(1, handler.Count);
                Assert.Equal(0, Count(handler.Connection, "#SECOND"));
                ((IDisposable)handler).Dispose();
            }
        }

        [Fact]
        public void LegacyDefinitionsRepeatsRecreatesAndTheActiveIndex()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2);
                TempTableHandler handler = new TempTableHandler(db.Connection);
                // A definition that is only a column list yields an empty table.
                handler.CreateTempTableLegacy("P", "(A int)");
                Assert.Equal(0, Count(handler.Connection, "#P"));
                // Each pair runs twice with both flags false. The second run keeps the existing
                // table and its row, both for a %%OBJECT%% name and for an empty name taken from
                // the statement itself.
                foreach (string[] legacy in new[] { new[] { "L2", "CREATE TABLE %%OBJECT%% (B int)" }, new[] { "", "CREATE TABLE #L3 (B int)" } })
                {
                    TempTable table = handler.CreateTempTableLegacy(legacy[0], legacy[1], TempTableEnum.tableInTempDbPrivate, false, false);
                    handler.Connection.ExecSQL("INSERT INTO " + table.Name + " (B) VALUES (1)", false);
                    handler.CreateTempTableLegacy(legacy[0], legacy[1], TempTableEnum.tableInTempDbPrivate, false, false);
                    Assert.Equal(1, Count(handler.Connection, table.Name));
                }
                // The same CREATE TABLE can be run twice without failing, and the name comes back
                // upper-cased as #X.
                TempTable x = handler.CreateTempTableLegacy("CREATE TABLE #x(A int)", TempTableEnum.tableInTempDbPrivate);
                handler.CreateTempTableLegacy("CREATE TABLE #x(A int)", TempTableEnum.tableInTempDbPrivate);
                Assert.Equal("#X", x.Name);
                // A select ... into also keeps computed columns, such as the 'new' literal.
                handler.CreateTempTableLegacy("select NAME, 'new' as STATE into #st from ITEM", TempTableEnum.tableInTempDbPrivate);
                Assert.Equal("new", handler.Connection.ExecuteScalar("select STATE from #st", false));
                // Running the same unique select ... into twice still leaves 2 rows, the number
                // ITEM holds, so the second call adds no rows.
                TempTable unique = handler.CreateTempTableLegacy("select NAME into #uq from ITEM", TempTableEnum.tableInTempDbPrivateUnique);
                handler.CreateTempTableLegacy("select NAME into #uq from ITEM", TempTableEnum.tableInTempDbPrivateUnique);
                Assert.Equal(2, Count(handler.Connection, unique.Name));
                Assert.Equal(1, Count(handler.Connection, handler.CreateTempTableLegacy("select 1 as A into #one", TempTableEnum.tableInTempDbPrivate).Name));

                // Deleting a table at an index before the active one keeps the same table active.
                // Deleting the active table clears ActiveTempTable, and so does DeleteTables.
                handler.ActiveTempTableIndex = 2;
                TempTable active = handler.ActiveTempTable;
                handler.DeleteTable(0);
                Assert.Same(active, handler.ActiveTempTable);
                handler.DeleteTable(active);
                Assert.Null(handler.ActiveTempTable);
                handler.ActiveTempTableIndex = handler.Count - 1;
                handler.DeleteTables();
                Assert.Null(handler.ActiveTempTable);

                // Calling DeleteTable and then CreateTable on one object rebuilds #dc empty.
                TempTable again = new TempTable(db.Connection, "dc", TempTableEnum.tableInTempDbPrivate, new TempTableColumnInt("A"));
                again.DeleteTable();
                again.CreateTable();
                Assert.Equal(0, Count(again.Connection, "#dc"));
            }
        }

        [Fact]
        public void BadDefinitionsAreRefused()
        {
            using (var db = new TestDatabase())
            {
                // While an ambient TransactionScope is open, making a private temp table is
                // refused with an Exception whose message contains 'transaktion'.
                using (new TransactionScope())
                    Assert.Contains("transaktion", Assert.Throws<Exception>(() => new TempTable(db.Connection, "t", TempTableEnum.tableInTempDbPrivate, new TempTableColumnInt("A"))).Message);

                // A column with an empty name and a bool column are each refused with
                // ArgumentException.
                TempDataColumns unnamed = new TempDataColumns();
                unnamed.AddColumn("", typeof(int), -1);
                Assert.Throws<ArgumentException>(() => new TempTable(db.Connection, "t", TempTableEnum.tableInTempDbPrivate, unnamed));

                TempDataColumns flags = new TempDataColumns();
                flags.AddColumn("F", typeof(bool), -1);
                Assert.Throws<ArgumentException>(() => new TempTable(db.Connection, "t", TempTableEnum.tableInTempDbPrivate, flags));

                TempTableHandler handler = new TempTableHandler(db.Connection);
                // 'A int' has neither parentheses nor CREATE, and the handler refuses it with an
                // Exception whose message contains 'Ogiltig syntax'.
                Assert.Contains("Ogiltig syntax", Assert.Throws<Exception>(() => handler.CreateTempTableLegacy("T", "A int")).Message);
            }
        }
    }
}
