using System.Linq;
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

        private static string[] Names(DbRecordsetBase records)
        {
            return records.Cast<DbRecord>().Select(r => r.GetAsString(Item.NAME)).ToArray();
        }

        [Fact]
        public void FindReturnsEveryMatchAndTheFirstByPosition()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
                CVal[] one = { new CVal(Item.CATEGORY, 1) };
                Assert.Equal(new[] { "a", "c", "d" }, Names(rs.FindAll(one)));
                Assert.Equal("a", rs.FindFirst(one).GetAsString(Item.NAME));
                Assert.Equal(new[] { 0, 2, 3 }, rs.FindAllIndexes(one));
                Assert.Equal(new[] { "c" }, Names(rs.FindAll(Item.CATEGORY, 1, Item.NAME, "c")));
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
                rs[1].SetAsLong(Item.CATEGORY, 1);
                rs[0].SetAsLong(Item.CATEGORY, 5);
                Assert.Equal(new[] { "b", "c", "d" }, Names(rs.FindAll(Item.CATEGORY, 1)));
                TableRecord added = rs.Add();
                added.SetAsString(Item.NAME, "e");
                added.SetAsLong(Item.CATEGORY, 1);
                Assert.Equal(new[] { 1, 2, 3, 4 }, rs.FindAllIndexes(new[] { new CVal(Item.CATEGORY, 1) }));
            }
        }

        [Fact]
        public void AWrongValueTypeOrColumnIsRefused()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db);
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
                Assert.Equal(new[] { "a", "c", "d", "b" }, Names(ones));
                ones.Delete(0);
                Assert.Equal(new[] { "c", "d", "b" }, Names(ones));
                DbRecord added = ones.Add();
                Assert.Same(added, rs[4]);
                Assert.Equal(4, ones.Count);
                Assert.Equal(7, ones.Columns.Count);
            }
        }
    }
}
