using System;
using System.Data;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    public class ScratchTests
    {
        [Fact]
        public void Scratch()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                var c = db.Connection;
                Item.Insert(c, "b", 1, "a", 2, "c", 1);
                var f = Item.Factory(c);
                var rs = f.LoadRecordset("CATEGORY = @C", "NAME", new DbParam("C", ColumnTypes.DbInteger, 1));
                Assert.Equal(2, rs.Count);
                Assert.Equal("b", rs[0].GetAsString(Item.NAME));
                var r = rs.Add();
                r.SetAsString(Item.NAME, "new");
                rs.Save();
                Assert.Equal(4, r.GetAsLong(Item.ID));
                Assert.NotEqual(DateTime.MinValue, r.GetAsDateTime(Item.CREATED));
                f.SelectMax = false;
                var r2 = f.CreateEmptyRecordset().Add();
                r2.SetAsString(Item.NAME, "x");
                r2.Save();
                Assert.Equal(5, r2.GetAsLong(Item.ID));
                var p = f.LoadRecordset(1, 2, "CATEGORY IS NOT NULL", "NAME");
                Assert.Equal(1, p.Count);
                Assert.Equal(2, p.PageCount);
                var pager = f.GetPager(2, null, "SELECT {COLUMNS} FROM {TABLEJOIN} WHERE ID > 0", "NAME");
                Assert.Equal(5, pager.Count);
                Assert.Equal(3, pager.PageCount);
                Assert.Equal(2, pager[1].Count);
                var pos = pager.GetPagePosition("5");
                Assert.Equal(2, pos.PageNumber);
                var sp = f.LoadRecordset(new int[] { Item.ID, Item.NAME }, "SELECT {COLUMNS} FROM {TABLE} WHERE ID = 1");
                Assert.Equal(1, sp[0].GetAsLong(Item.CATEGORY));
            }
        }
    }
}
