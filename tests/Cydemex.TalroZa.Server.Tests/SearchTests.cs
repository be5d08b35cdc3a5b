/*
 * Tests searching records held in memory by column values. Records are found in a recordset and in
 * DbRecordCollection subsets, either by CVal arrays or by alternating column and value arguments.
 * Load inserts four ITEM rows in ID order with categories 1, 2, 1 and 1. Each test checks that the
 * search results follow edits, cancels, saves and added records, and that bad arguments are
 * refused.
 */
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 7: in-memory search.</summary>
    public class SearchTests
    {
        private static TableRecordset Load(TestDatabase db)
        {
            Item.Insert(db.Connection, "a", 1, "b", 2, "c", 1, "d", 1);
            return Item.Factory(db.Connection).LoadRecordset("", "ID");
        }

        [Fact]
        public void FindReturnsEveryMatchAndTheFirstByPosition()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
                CVal[] one = { new CVal(Item.CATEGORY, 1) };
                Assert.Equal(new[] { "a", "c", "d" }, Item.Names(rs.FindAll(one)));
                Assert.Equal("a", rs.FindFirst(one).GetAsString(Item.NAME));
                Assert.Equal(new[] { 0, 2, 3 }, rs.FindAllIndexes(one));
                Assert.Equal(new[] { "c" }, Item.Names(rs.FindAll(Item.CATEGORY, 1, Item.NAME, "c")));
                // The value "2" is given as a string, yet it still matches the integer category.
                Assert.Equal("b", rs.FindFirst(Item.CATEGORY, "2").GetAsString(Item.NAME));
                Assert.Null(rs.FindFirst(Item.CATEGORY, 3));
            }
        }

        [Fact]
        public void TheIndexFollowsChangedAndAddedRecords()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
                Assert.Equal(3, rs.FindAll(Item.CATEGORY, 1).Count);
                // After the edits, categories read 5, 1, 1 and 1, so "a" drops out and "b" joins
                // the result.
                rs[1].SetAsLong(Item.CATEGORY, 1);
                rs[0].SetAsLong(Item.CATEGORY, 5);
                Assert.Equal(new[] { "b", "c", "d" }, Item.Names(rs.FindAll(Item.CATEGORY, 1)));
                TableRecord added = rs.Add();
                added.SetAsString(Item.NAME, "e");
                added.SetAsLong(Item.CATEGORY, 1);
                // The added record at position 4 is found as soon as its category is set, without
                // any save.
                Assert.Equal(new[] { 1, 2, 3, 4 }, rs.FindAllIndexes(new[] { new CVal(Item.CATEGORY, 1) }));
            }
        }

        [Fact]
        public void TheIndexFollowsCancelSavedKeysAndColumnsLoadedLater()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
                rs[1].SetAsLong(Item.CATEGORY, 0);
                Assert.Same(rs[1], rs.FindFirst(Item.CATEGORY, 0));
                // Cancel restores category 2, and the search follows the restored value.
                rs[1].Cancel();
                Assert.Same(rs[1], rs.FindFirst(Item.CATEGORY, 2));

                TableRecord added = rs.Add();
                added.SetAsString(Item.NAME, "e");
                // The added record has no key until Save assigns ID 5, and only then can it be
                // found by that ID.
                Assert.Null(rs.FindFirst(Item.ID, 5));
                rs.Save();
                Assert.Same(added, rs.FindFirst(Item.ID, 5));

                // Only NAME and ID are selected, yet a search by CATEGORY still finds "b", so that
                // column's values are present when the search needs them.
                TableRecordset part = Item.Factory(db.Connection).LoadRecordset(new[] { Item.NAME, Item.ID }, "SELECT {COLUMNS} FROM {TABLE} WHERE ID < 5");
                Assert.Equal("b", part.FindFirst(Item.CATEGORY, 2).GetAsString(Item.NAME));
            }
        }

        [Fact]
        public void AWrongValueTypeOrColumnIsRefused()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
                // A string for the integer column, a column index out of range, and a column given
                // without a value each throw.
                Assert.Contains("Integer", Assert.Throws<DbCoreException>(() => rs.FindAll(Item.CATEGORY, "x")).Message);
                Assert.Throws<DbCoreException>(() => rs.FindFirst(new[] { new CVal(99, 1) }));
                Assert.Throws<DbCoreException>(() => rs.FindAll(Item.CATEGORY));
            }
        }

        [Fact]
        public void RecordCollectionAddsCollectsAndDeletes()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
                DbRecordCollection ones = rs.FindAll(Item.CATEGORY, 1);
                ones.AddCollection(rs.FindAll(Item.CATEGORY, 2));
                Assert.Equal(new[] { "a", "c", "d", "b" }, Item.Names(ones));
                // Delete drops the record from the collection's list. Add creates a record in the
                // underlying recordset at position 4 and also puts it in the collection.
                ones.Delete(0);
                Assert.Equal(new[] { "c", "d", "b" }, Item.Names(ones));
                DbRecord added = ones.Add();
                Assert.Same(added, rs[4]);
                Assert.Equal(4, ones.Count);
                // The collection exposes the recordset's columns, seven for ITEM.
                Assert.Equal(7, ones.Columns.Count);

                // A collection can start empty on a recordset and be filled by hand. Its searches
                // follow the items added, deleted and cleared, as well as later edits to those
                // items.
                DbRecordCollection some = new DbRecordCollection(rs);
                some.AddItem(rs[0]);
                Assert.Same(rs[0], some.FindFirst(Item.NAME, "a"));
                some.AddItem(rs[1]);
                Assert.Same(rs[1], some.FindFirst(Item.NAME, "b"));
                some.Delete(0);
                Assert.Null(some.FindFirst(Item.NAME, "a"));
                some.AddCollection(ones);
                Assert.Same(rs[2], some.FindFirst(Item.NAME, "c"));
                rs[2].SetAsString(Item.NAME, "aa");
                Assert.Same(rs[2], some.FindFirst(Item.NAME, "aa"));
                some.Clear();
                Assert.Null(some.FindFirst(Item.NAME, "b"));
                DbRecord z = some.Add();
                z.SetAsString(Item.NAME, "z");
                Assert.Same(z, some.FindFirst(Item.NAME, "z"));
            }
        }
    }
}
