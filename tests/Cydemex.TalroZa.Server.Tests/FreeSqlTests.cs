/*
 * Exercises the connection's free-SQL calls against scratch tables. It covers parameterized
 * ExecSQL, GetRecordset with typed and nullable getters, ExecuteScalar, ExecuteReader with a
 * per-row callback, DataSet and DataTable Fill, FillSchema on a persistent DataConnection, and
 * statement-object overloads. Rows come either from direct INSERTs or from the shared Item helper,
 * which creates ITEM and inserts name and category pairs. A failing statement is checked to
 * surface as a raw SqlException carrying its server error number.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 2: free SQL.</summary>
    public class FreeSqlTests
    {
        /// <summary>
        /// Every column is nullable, so one row can hold a value per parameter type while a second
        /// row stays almost all NULL. Y is written but never selected.
        /// </summary>
        private const string Values =
            "CREATE TABLE V (S varchar(20) NULL, I int NULL, D float NULL, T datetime NULL, B varbinary(10) NULL, O int NULL, L bit NULL, Y tinyint NULL)";

        [Fact]
        public void ExecSqlAndGetRecordsetRoundTripTypedValues()
        {
            using (var db = new TestDatabase(Values))
            {
                DateTime when = new DateTime(2020, 5, 17, 13, 14, 15);
                // One INSERT with eight typed DbParams, one per column. The return value is the
                // affected row count.
                int affected = db.Connection.ExecSQL("INSERT INTO V (S, I, D, T, B, O, L, Y) VALUES (@S, @I, @D, @T, @B, @O, @L, @Y)", false,
                    new DbParam("S", ColumnTypes.DbString, "text"),
                    new DbParam("I", ColumnTypes.DbInteger, 12),
                    new DbParam("D", ColumnTypes.DbDouble, 2.5),
                    new DbParam("T", ColumnTypes.DbDateTime, when),
                    new DbParam("B", ColumnTypes.DbBinary, new byte[] { 1, 2, 3 }),
                    new DbParam("O", ColumnTypes.DbObject, 7),
                    new DbParam("L", ColumnTypes.DbBoolean, true),
                    new DbParam("Y", ColumnTypes.DbByte, (byte)9));
                Assert.Equal(1, affected);
                db.Connection.ExecSQL("INSERT INTO V (S) VALUES (@S)", false, new DbParam("S", ColumnTypes.DbString, DBNull.Value));

                DbRecordset rs = db.Connection.GetRecordset("select S, I, D, T, B, O, L from V order by I desc", false);
                // Column names come back in select-list order.
                Assert.Equal(new[] { "S", "I", "D", "T", "B", "O", "L" }, new[] { rs.Columns[0].Name, rs.Columns[1].Name, rs.Columns[2].Name, rs.Columns[3].Name, rs.Columns[4].Name, rs.Columns[5].Name, rs.Columns[6].Name });
                Assert.Equal(ColumnTypes.DbDateTime, rs.Columns[3].ColumnType);
                DbRecord r = rs[0];
                Assert.Equal("text", r.GetAsString(0));
                Assert.Equal(12, r.GetAsLong(1));
                Assert.Equal(2.5, r.GetAsDouble(2));
                Assert.Equal(when, r.GetAsDateTime(3));
                Assert.Equal(new byte[] { 1, 2, 3 }, r.GetAsBinary(4));
                // O was sent as DbObject with the int 7 and reads back through GetAsLong.
                Assert.Equal(7, r.GetAsLong(5));
                Assert.True(r.GetAsBoolean(6));
                DbRecord empty = rs[1];
                // The N getters must return null for a database NULL rather than a default value.
                Assert.Null(empty.GetAsStringN(0));
                Assert.Null(empty.GetAsLongN(1));
                Assert.Null(empty.GetAsDoubleN(2));
                Assert.Null(empty.GetAsDateTimeN(3));
                Assert.Null(empty.GetAsBinaryN(4));
                Assert.Null(empty.GetAsBooleanN(6));
            }
        }

        [Fact]
        public void ScalarReaderAndFillsReturnTheRows()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                // Three rows: a in category 1, b and c in category 2.
                Item.Insert(db.Connection, "a", 1, "b", 2, "c", 2);
                Assert.Equal(3, Convert.ToInt32(db.Connection.ExecuteScalar("select count(*) from ITEM", false)));

                int seen = 0;
                // ExecuteReader returns the row count and calls the callback once per row. With
                // two category-2 rows, both equal 2.
                int rows = db.Connection.ExecuteReader("select NAME from ITEM where CATEGORY = @C", r => seen++, false, new DbParam("C", ColumnTypes.DbInteger, 2));
                Assert.Equal(2, rows);
                Assert.Equal(2, seen);

                DataSet set = new DataSet();
                db.Connection.Fill("select * from ITEM", "items", set, false);
                Assert.Equal(3, set.Tables["items"].Rows.Count);

                DataTable table = new DataTable();
                db.Connection.Fill("select NAME from ITEM where CATEGORY = @C order by NAME", table, false, new DbParam("C", ColumnTypes.DbInteger, 2));
                // Ordering by NAME gives b then c, so index 1 is c.
                Assert.Equal("c", table.Rows[1]["NAME"]);

                DataTable schema = new DataTable();
                // FillSchema fills in the column layout only, which is why the row count below is
                // 0. The persistent connection is disposed right after.
                using (DataConnection dc = db.Connection.GetPersistentDataConnection())
                    dc.FillSchema("select ID, NAME from ITEM", schema, false);
                Assert.Equal(2, schema.Columns.Count);
                Assert.Equal(0, schema.Rows.Count);
            }
        }

        [Fact]
        public void StatementObjectsRunThroughExecSqlAndGetRecordset()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                // ToSqlStatement turns a plain string into a statement object accepted by the same
                // ExecSQL and GetRecordset overloads.
                db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES ('x')".ToSqlStatement(), false);
                DbRecordset rs = db.Connection.GetRecordset("select NAME from ITEM".ToSqlStatement(), false);
                Assert.Single(rs);
                // An explicit DbSqlStatement carries its parameters with it instead of taking them
                // as extra arguments.
                rs = db.Connection.GetRecordset(new DbSqlStatement("select NAME from ITEM where NAME = @N", new[] { new DbParam("N", ColumnTypes.DbString, "x") }), false);
                Assert.Equal("x", rs[0].GetAsString(0));
            }
        }

        [Fact]
        public void ABadStatementRaisesSqlException()
        {
            using (var db = new TestDatabase())
            {
                SqlException e = Assert.Throws<SqlException>(() => db.Connection.ExecSQL("select * from MISSING", false));
                // 208 is SQL Server's "invalid object name" error, and it arrives as a plain
                // SqlException.
                Assert.Equal(208, e.Number);
            }
        }
    }
}
