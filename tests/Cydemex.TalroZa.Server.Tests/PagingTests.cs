/*
 * Covers paging of ITEM rows in two forms: pages fetched from the server through the factory's
 * paging overloads and SQLPager, and pages cut from a recordset already in memory by
 * RecordsetMemoryPager. Load inserts the seven fixed rows every test pages over, and Matching with
 * the One parameter selects the five category-1 rows, so a page size of 2 gives pages of 2, 2 and
 * 1. Page numbers and positions within a page count from 0. Further cases cover column lists with
 * joins, empty where and order clauses, and a two-column key whose UniqueID joins the parts with
 * @.
 */
using System;
using System.Data;
using System.Linq;
using Cydemex.TalroZa.Common.Pageing;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Jobs 8 and 9: server-side and in-memory paging.</summary>
    public class PagingTests
    {
        /// <summary>
        /// In the free SQL, {COLUMNS} stands for the column list and {TABLEJOIN} for the table or
        /// join text that the tests pass, such as f.SchemaTableName.
        /// </summary>
        private const string Matching = "SELECT {COLUMNS} FROM {TABLEJOIN} WHERE CATEGORY = @C";
        private static readonly DbParam One = new DbParam("C", ColumnTypes.DbInteger, 1);

        /// <summary>Seven items, five of them in category 1: e, d, c, b, a by ID.</summary>
        private static TableFactory Load(TestDatabase db)
        {
            // IDs follow insertion order: e=1, x=2, d=3, c=4, y=5, b=6, a=7. Category 1 holds e,
            // d, c, b and a, and category 2 holds x and y.
            Item.Insert(db.Connection, "e", 1, "x", 2, "d", 1, "c", 1, "y", 2, "b", 1, "a", 1);
            return Item.Factory(db.Connection);
        }

        [Fact]
        public void PagesComeFromTheServerInOrder()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableFactory f = Load(db);
                Assert.Equal(new[] { "a", "b" }, Item.Names(f.LoadRecordset(0, 2, "CATEGORY = @C", "NAME", One)));
                Assert.Equal(new[] { "c", "d" }, Item.Names(f.LoadRecordset(1, 2, "CATEGORY = @C", "NAME", One)));
                TableRecordset last = f.LoadRecordset(2, 2, "CATEGORY = @C", "NAME", One);
                Assert.Equal(new[] { "e" }, Item.Names(last));
                // Five matching rows at two per page give ceil(5/2) = 3 pages, reported both by
                // the last recordset and by GetPageCount.
                Assert.Equal(3, last.PageCount);
                Assert.Equal(3, f.GetPageCount(f.SchemaTableName, Matching, 2, One));
            }
        }

        [Fact]
        public void PagesWithColumnsAndAJoin()
        {
            using (var db = new TestDatabase(Item.Create, "CREATE TABLE CAT (CID int PRIMARY KEY, TITLE varchar(10) NOT NULL)",
                "INSERT INTO CAT (CID, TITLE) VALUES (1, 'one')", "INSERT INTO CAT (CID, TITLE) VALUES (2, 'two')"))
            {
                TableFactory f = Load(db);
                string join = "[dbo].[ITEM] INNER JOIN CAT ON CAT.CID = [dbo].[ITEM].CATEGORY";
                string free = "SELECT {COLUMNS} FROM {TABLEJOIN} WHERE CAT.TITLE = @T";
                DbParam two = new DbParam("T", ColumnTypes.DbString, "two");
                // The join keeps the category-2 rows x and y, and NAME DESC puts y first. Only
                // NAME and ID are listed, yet CATEGORY is still expected to read 2 on the result.
                TableRecordset included = f.LoadRecordset(0, 5, new[] { Item.NAME, Item.ID }, DbJoinTypeEnum.IncludeAllSpecifiedColumns, join, free, "NAME DESC", two);
                Assert.Equal(new[] { "y", "x" }, Item.Names(included));
                Assert.Equal(2, included[0].GetAsLong(Item.CATEGORY));

                // With JoinOnPrimary, page 1 of size 1 in NAME order is the second of x and y,
                // which is y with ID 5.
                TableRecordset joined = f.LoadRecordset(1, 1, new[] { Item.ID, Item.NAME, Item.CATEGORY }, DbJoinTypeEnum.JoinOnPrimary, join, free, "NAME", two);
                Assert.Equal(new[] { "y" }, Item.Names(joined));
                Assert.Equal(5, joined[0].GetAsLong(Item.ID));
            }
        }

        [Fact]
        public void SqlPagerCountsPagesAndFindsPositions()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableFactory f = Load(db);
                // Page size 2 over the five matching rows gives Count 5 and three pages, and page
                // 1 holds c and d in NAME order.
                SQLPager<TableRecordset, TableRecord> pager = f.GetPager(2, null, Matching, "NAME", One);
                Assert.Equal(5, pager.Count);
                Assert.Equal(3, pager.PageCount);
                IPage<TableRecord> page = pager[1];
                Assert.Equal(1, page.PageNumber);
                Assert.Equal(2, page.Count);
                Assert.Equal("d", page[1].GetAsString(Item.NAME));
                Assert.Equal(1, page.IndexOf(r => r.GetAsString(Item.NAME) == "d"));
                Assert.Equal(-1, page.IndexOf(r => r.GetAsString(Item.NAME) == "a"));
                Assert.Equal(new[] { "c", "d" }, Item.Names(pager.ToRecordset()));
                Assert.Equal("d", pager.ToDataTable("page").Rows[1]["NAME"]);
                // Page 3 lies past the last page (0 to 2) and throws IndexOutOfRangeException.
                // Enumerating the pager yields the pages in order with sizes 2, 2 and 1.
                Assert.Throws<IndexOutOfRangeException>(() => pager[3]);
                Assert.Equal(new[] { 0, 1, 2 }, pager.Select(p => p.PageNumber));
                Assert.Equal(new[] { 2, 2, 1 }, pager.Select(p => p.Count));

                // UniqueID "1" is e, last in NAME order, so it is at page 2, index 0; b is the
                // second record of page 0. A two-part key such as "1@2" against ITEM's one-column
                // key is expected to throw.
                PagePosition position = pager.GetPagePosition("1");
                Assert.Equal(2, position.PageNumber);
                Assert.Equal(0, position.PageIndex);
                TableRecord b = f.LoadRecordset("NAME = 'b'")[0];
                position = pager.GetPagePosition(b);
                Assert.Equal(0, position.PageNumber);
                Assert.Equal(1, position.PageIndex);
                Assert.Throws<Exception>(() => pager.GetPagePosition("1@2"));
            }
        }

        [Fact]
        public void PagingWithoutWhereOrOrderWithNullParametersAndTiedKeys()
        {
            using (var db = new TestDatabase(Item.Create, "CREATE TABLE SPAN (ID int NOT NULL PRIMARY KEY, VALID_FROM int NULL)",
                "INSERT INTO SPAN (ID, VALID_FROM) VALUES (1, 7)",
                "CREATE TABLE PAIR (A int NOT NULL, B int NOT NULL, NAME varchar(10) NULL, PRIMARY KEY (A, B))",
                "INSERT INTO PAIR (A, B, NAME) VALUES (0, 5, 'x')", "INSERT INTO PAIR (A, B, NAME) VALUES (0, 3, 'x')",
                "INSERT INTO PAIR (A, B, NAME) VALUES (0, 1, 'x')"))
            {
                TableFactory f = Load(db);
                // An empty where clause pages all seven rows: three per page gives 3 pages, and
                // five per page in the column-list overload gives 2.
                TableRecordset all = f.LoadRecordset(0, 3, "", "NAME");
                Assert.Equal(new[] { "a", "b", "c" }, Item.Names(all));
                Assert.Equal(3, all.PageCount);
                Assert.Equal(2, f.LoadRecordset(0, 5, new[] { Item.ID, Item.NAME }, f.SchemaTableName, "SELECT {COLUMNS} FROM {TABLEJOIN}", "NAME").PageCount);
                Assert.Equal(7, f.GetCount(""));

                // With an empty order clause the category-1 pages follow ID (e, d, then c, b, then
                // a), so page 1 is c, b and key "4" (c) is at page 1, index 0.
                Assert.Equal(new[] { "c", "b" }, Item.Names(f.LoadRecordset(1, 2, "CATEGORY = 1", "")));
                PagePosition position = f.GetPager(2, null, Matching, "", One).GetPagePosition("4");
                Assert.Equal(new[] { 1, 0 }, new[] { position.PageNumber, position.PageIndex });
                // ID > 0 in NAME order is a, b, c, d, e, x, y. Key "3" is d, the fourth row, which
                // is page 1, index 1 at two per page.
                position = new SQLPager<TableRecordset, TableRecord>(f, null, "SELECT {COLUMNS} FROM {TABLEJOIN} WHERE ID > 0", "NAME", 2, null).GetPagePosition("3");
                Assert.Equal(new[] { 1, 1 }, new[] { position.PageNumber, position.PageIndex });

                TableFactory span = new TableFactory(db.Connection, "SPAN", 0, "ID", "VALID_FROM");
                Assert.Equal(7, span.LoadRecordset(0, 5, new[] { 0, 1 }, DbJoinTypeEnum.JoinOnPrimary, span.SchemaTableName, "SELECT {COLUMNS} FROM {TABLEJOIN}", "ID")[0].GetAsLong(1));

                // All three PAIR rows share NAME 'x', so only the two-column key breaks the tie.
                // Each UniqueID, A and B joined by @, must lead back to the page and index of the
                // very record it names.
                SQLPager<TableRecordset, TableRecord> pairs = new TableFactory(db.Connection, "PAIR", -1, "A", "B", "NAME").GetPager(1, null, "SELECT {COLUMNS} FROM {TABLEJOIN} WHERE B > 0", "NAME");
                foreach (string key in new[] { "0@5", "0@3", "0@1" })
                {
                    position = pairs.GetPagePosition(key);
                    Assert.Equal(key, pairs[position.PageNumber][position.PageIndex].UniqueID);
                }
            }
        }

        [Fact]
        public void MemoryPagerServesPagesOfALoadedRecordset()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Load(db).LoadRecordset("CATEGORY = @C", "NAME", One);
                // The memory pager slices the five loaded records, in NAME order, into pages of 2,
                // 2 and 1. A missing page or a row past a page's end throws
                // IndexOutOfRangeException, and flattening all pages gives back the original
                // order.
                RecordsetMemoryPager<TableRecord> pager = new RecordsetMemoryPager<TableRecord>(rs, 2);
                Assert.Equal(5, pager.Count);
                Assert.Equal(3, pager.PageCount);
                Assert.Equal("c", pager[1][0].GetAsString(Item.NAME));
                Assert.Equal(1, pager[2].Count);
                Assert.Equal(0, pager[2].IndexOf(r => r.GetAsString(Item.NAME) == "e"));
                Assert.Throws<IndexOutOfRangeException>(() => pager[3]);
                Assert.Throws<IndexOutOfRangeException>(() => pager[2][1]);
                Assert.Equal(new[] { "a", "b", "c", "d", "e" }, pager.SelectMany(p => Enumerable.Range(0, p.Count).Select(i => p[i].GetAsString(Item.NAME))));
            }
        }
    }
}
