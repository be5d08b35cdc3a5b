/*
 * Exercises the ways a TableFactory loads typed recordsets from the ITEM test table: a where
 * clause with ordering and parameters, column/value condition pairs, free SQL with a chosen column
 * list, a bigint column, and the count, delete and empty-recordset helpers. Each test builds its
 * table through TestDatabase, fills it with Item.Insert, and reads values by the column index
 * constants in Item. The column-subset test also fixes how columns left out of the SELECT behave:
 * they start null and hold their stored values once read.
 */
using System;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 5: typed loading through a record factory.</summary>
    public class LoadingTests
    {
        [Fact]
        public void LoadRecordsetFiltersAndOrders()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                // AMOUNT is the pair offset times 1.25, so b gets 0, a gets 2.5 and c gets 5.
                // After the descending sort by name within category 1, a is the second record,
                // hence 2.5.
                Item.Insert(db.Connection, "b", 1, "a", 1, "c", 2);
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset("CATEGORY = @C", "NAME DESC", new DbParam("C", ColumnTypes.DbInteger, 1));
                Assert.Equal(new[] { "b", "a" }, Item.Names(rs));
                Assert.Equal(2.5, rs[1].GetAsDouble(Item.AMOUNT));
            }
        }

        [Fact]
        public void LoadConditionalTakesColumnValuePairs()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "b", 1, "a", 1, "c", 2, "n", DBNull.Value);
                TableFactory f = Item.Factory(db.Connection);
                // The second call shows that a CVal holding null matches a NULL CATEGORY, so only
                // the row n comes back.
                Assert.Equal(new[] { "b", "a" }, Item.Names(f.LoadConditional(new[] { new CVal(Item.CATEGORY, 1) }, new[] { new OBVal(Item.NAME, OBEnum.adcDesc) })));
                Assert.Equal(new[] { "n" }, Item.Names(f.LoadConditional(new[] { new CVal(Item.CATEGORY, null) })));
                // The object-array overload takes flat column, value pairs. An odd-length
                // condition array with a null order is expected to throw DbCoreException.
                Assert.Equal(new[] { "a", "b" }, Item.Names(f.CreateDbRecordset(f, new object[] { Item.CATEGORY, 1 }, new object[] { Item.NAME, OBEnum.adcAsc })));
                Assert.Throws<DbCoreException>(() => f.CreateDbRecordset(f, new object[] { Item.CATEGORY }, null));
            }
        }

        [Fact]
        public void ColumnsNotLoadedAreLoadedOnFirstRead()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 7);
                // The free SQL selects only NAME and ID through the {COLUMNS} and {TABLE}
                // placeholders. CATEGORY therefore starts out null in the data vector, yet reading
                // it is expected to give the stored 7.
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset(new[] { Item.NAME, Item.ID }, "SELECT {COLUMNS} FROM {TABLE} WHERE NAME = @N", new DbParam("N", ColumnTypes.DbString, "a"));
                Assert.True(rs[0].GetDataVector().GetIsNull(Item.CATEGORY));
                Assert.Equal(7, rs[0].GetAsLong(Item.CATEGORY));
                Assert.Equal("a", rs[0].GetAsString(Item.NAME));

                // A changed key still finds its own row; a failed load leaves the loaded columns.
                Item.Insert(db.Connection, "b", 8, "c", 9);
                rs = Item.Factory(db.Connection).LoadRecordset(new[] { Item.NAME, Item.ID }, "SELECT {COLUMNS} FROM {TABLE} ORDER BY ID");
                // ID 3 belongs to row c, whose CATEGORY is 9. Getting b's 8 shows that the load of
                // CATEGORY does not use the edited ID value.
                rs[1].SetAsLong(Item.ID, 3);
                Assert.Equal(8, rs[1].GetAsLong(Item.CATEGORY));
                db.Connection.ExecSQL("DELETE FROM ITEM WHERE NAME = 'c'", false);
                // Once c's row is deleted, loading its CATEGORY fails with DbCoreException, while
                // NAME, which was loaded already, can still be read.
                Assert.Throws<DbCoreException>(() => rs[2].GetAsLong(Item.CATEGORY));
                Assert.Equal("c", rs[2].GetAsString(Item.NAME));
            }
        }

        [Fact]
        public void ABigintColumnLoadsItsValue()
        {
            using (var db = new TestDatabase("CREATE TABLE BIG (ID int NOT NULL PRIMARY KEY, N bigint NULL)", "INSERT INTO BIG (ID, N) VALUES (1, 5000000000)"))
            {
                // The factory is built directly on BIG with identity index 0, and the empty where
                // clause loads every row. The value 5000000000 is above the int range and is
                // expected back boxed as a long, with the table info reporting Int64.
                TableRecord r = new TableFactory(db.Connection, "BIG", 0, "ID", "N").LoadRecordset("", "ID")[0];
                Assert.Equal(5000000000L, r.GetAsObject(1));
                Assert.Equal(System.Data.DbType.Int64, db.Connection.GetTableInfo("BIG").Columns[1].DbType);
            }
        }

        [Fact]
        public void StatementCountDeleteAndEmptyRecordset()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2, "c", 2);
                TableFactory f = Item.Factory(db.Connection);
                DbParam two = new DbParam("C", ColumnTypes.DbInteger, 2);
                Assert.Equal(new[] { "b", "c" }, Item.Names(f.LoadRecordset(new DbSqlStatement("SELECT * FROM ITEM WHERE CATEGORY = @C ORDER BY NAME", new[] { two }))));
                Assert.Equal(3, f.GetCount());
                Assert.Equal(2, f.GetCount("CATEGORY = @C", two));
                // Delete returns the number of removed rows, here b and c, which leaves only a for
                // the next count.
                Assert.Equal(2, f.Delete("CATEGORY = @C", two));
                Assert.Equal(1, f.GetCount());

                // An empty recordset still carries the factory's seven columns, and Save inserts a
                // record added to it. NAME is the one NOT NULL column with neither an identity nor
                // a default, so setting it alone is enough.
                TableRecordset empty = f.CreateEmptyRecordset();
                Assert.Empty(empty);
                Assert.Equal(7, empty.Columns.Count);
                empty.Add().SetAsString(Item.NAME, "d");
                empty.Save();
                Assert.Equal(2, f.GetCount());
            }
        }
    }
}
