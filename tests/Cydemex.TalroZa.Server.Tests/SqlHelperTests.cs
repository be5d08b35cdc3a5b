/*
 * Tests the SQL-building helpers against a test database. The helpers join values into comma lists
 * or parameter lists, build date-overlap conditions and map column types to command parameters.
 * Further tests check how DbSqlStatement and DbSqlQuery classify modifying statements and find
 * their target table, how a ModifyStatementsWithoutLogging scope switches that classification off,
 * and how DbParam names and lengths work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Cydemex.TalroZa.Server.Common.Exceptions;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 15: SQL helpers.</summary>
    public class SqlHelperTests
    {
        /// <summary>
        /// Reads the first column of each record as a string.
        /// </summary>
        private static string[] Names(DbRecordset rs)
        {
            return rs.Cast<DbRecord>().Select(r => r.GetAsString(0)).ToArray();
        }

        [Fact]
        public void ACommaListFindsTheRowsInAnInClause()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2, "c", 3);
                // With true, duplicates are dropped, so {1, 3, 3} becomes "1, 3". Numbers are
                // written without quotes.
                string ids = SQLStatementHelper.CreateCommaSeperatedString<int>(new[] { 1, 3, 3 }, i => i, true);
                Assert.Equal("1, 3", ids);
                Assert.Equal(new[] { "a", "c" }, Names(db.Connection.GetRecordset("select NAME from ITEM where ID in (" + ids + ") order by ID", false)));

                // In string lists, null and empty values are skipped, embedded quotes are doubled,
                // and duplicates stay because no flag removes them.
                string names = SQLStatementHelper.CreateCommaSeperatedString<string>(new[] { "O'Neil", null, "", "b", "b" }, s => s);
                Assert.Equal("'O''Neil', 'b', 'b'", names);
                Assert.Equal(new[] { "b" }, Names(db.Connection.GetRecordset("select NAME from ITEM where NAME in (" + names + ")", false)));
                Assert.Equal("1, 'b'", SQLStatementHelper.CreateCommaSeperatedString<object>(new object[] { 1, "b" }, o => o));
            }
        }

        [Fact]
        public void TheParameterListAddsParametersUpToItsLimit()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2, "c", 3);
                DbParamCollection parameters = new DbParamCollection();
                // Nulls are skipped and numbering starts at 1, so "a" becomes @n_1 and "c" becomes
                // @n_2. Each name gets a matching parameter in the collection, and Contains
                // matches names regardless of case.
                string list = SQLStatementHelper.CreateCommaSeperatedString<string>(new[] { null, "a", "c" }, ColumnTypes.DbString, ref parameters, s => s, "n");
                Assert.Equal("@n_1, @n_2", list);
                Assert.True(parameters.Contains("@N_2"));
                Assert.Equal(new[] { "a", "c" }, Names(db.Connection.GetRecordset("select NAME from ITEM where NAME in (" + list + ") order by NAME", false, parameters)));

                DbParamCollection many = new DbParamCollection();
                // For 500 values the helper throws, but all 500 parameters are already in the
                // collection.
                Assert.Throws<CydemexServerException>(() => SQLStatementHelper.CreateCommaSeperatedString<int>(Enumerable.Range(0, 500), ColumnTypes.DbInteger, ref many, i => i, "p"));
                Assert.Equal(500, many.Count);
            }
        }

        [Fact]
        public void DateOverlapConditionsFindTheOverlappingPeriods()
        {
            using (var db = new TestDatabase("CREATE TABLE PERIOD (ID int PRIMARY KEY, FROM_D varchar(10) NULL, TO_D varchar(10) NULL)",
                "INSERT INTO PERIOD (ID, FROM_D, TO_D) VALUES (1, '2020-01-01', '2020-01-31')",
                "INSERT INTO PERIOD (ID, FROM_D, TO_D) VALUES (2, '2020-03-01', NULL)",
                "INSERT INTO PERIOD (ID, FROM_D, TO_D) VALUES (3, NULL, '2020-01-10')",
                "INSERT INTO PERIOD (ID, FROM_D, TO_D) VALUES (4, '2020-02-01', '')",
                "INSERT INTO PERIOD (ID, FROM_D, TO_D) VALUES (5, '2020-01-01', '2020-01-15')",
                "INSERT INTO PERIOD (ID, FROM_D, TO_D) VALUES (6, NULL, '2020-01-20')"))
            {
                // Runs a condition and returns the matching IDs in order.
                Func<string, int[]> ids = where => db.Connection.GetRecordset("select ID from PERIOD where " + where + " order by ID", false)
                    .Cast<DbRecord>().Select(r => r.GetAsLong(0)).ToArray();
                // The search period runs from 2020-01-15 to 2020-02-15. Row 2 starts after it and
                // row 3 ends before it. A null or empty bound counts as open, which keeps rows 4
                // and 6, and row 5 ends on the first day of the period.
                Assert.Equal(new[] { 1, 4, 5, 6 }, ids(SQLStatementHelper.CreateDateBetweenStatment("FROM_D", "'2020-01-15'", "TO_D", "'2020-02-15'", true)));
                // This variant leaves out row 5, whose end date equals the start of the period.
                Assert.Equal(new[] { 1, 4, 6 }, ids(SQLStatementHelper.CreateHistorikDateBetweenStatment("FROM_D", "'2020-01-15'", "TO_D", "'2020-02-15'", true)));
                // Leaving out the flag gives the same rows as passing true.
                Assert.Equal(new[] { 1, 4, 5, 6 }, ids(SQLStatementHelper.CreateDateBetweenStatment("FROM_D", "'2020-01-15'", "TO_D", "'2020-02-15'")));
            }
        }

        [Fact]
        public void ParametersTakeTheirColumnTypesDbType()
        {
            using (var db = new TestDatabase())
            using (DataConnection connection = db.Connection.GetPersistentDataConnection())
            {
                // CheckDbNull returns DBNull when the flag is true and otherwise returns the
                // value.
                Assert.Equal(DBNull.Value, SQLStatementHelper.CheckDbNull(true, 5));
                Assert.Equal(5, SQLStatementHelper.CheckDbNull(false, 5));

                IDbCommand cmd = connection.CreateNewCommand();
                ColumnTypes[] types = (ColumnTypes[])Enum.GetValues(typeof(ColumnTypes));
                // Each ColumnTypes value adds one parameter named after its number. This makes @p0
                // the DbString parameter, given size 8000, and the expected list follows the
                // enum's order.
                SQLStatementHelper.AddParameters(cmd, types.Select(t => new DbParam("p" + (int)t, t, t == ColumnTypes.DbString ? "abc" : null)).ToArray());
                DbType[] expected = { DbType.AnsiString, DbType.Int32, DbType.Double, DbType.DateTime, DbType.Binary, DbType.Object, DbType.Boolean, DbType.Object };
                Assert.Equal(expected, cmd.Parameters.Cast<IDbDataParameter>().Select(p => p.DbType));
                Assert.Equal("@p0", ((IDbDataParameter)cmd.Parameters[0]).ParameterName);
                Assert.Equal(8000, ((IDbDataParameter)cmd.Parameters[0]).Size);
            }
        }

        [Fact]
        public void StatementsKnowWhetherTheyModifyAndWhichTable()
        {
            DbSqlStatement insert = new DbSqlStatement("INSERT INTO [dbo].[ITEM] (NAME) VALUES ('a')");
            Assert.True(insert.IsModifyStatement);
            Assert.True(new DbSqlStatement("update ITEM SET NAME = 'a'").IsModifyStatement);
            Assert.True(new DbSqlStatement("DELETE FROM ITEM").IsModifyStatement);
            Assert.False(new DbSqlStatement("SELECT * FROM ITEM").IsModifyStatement);
            Assert.Equal("[dbo].[ITEM]", insert.TableName);
            Assert.Equal("PERSON", new DbSqlStatement("INSERT INTO PERSON (NAME, LASTUPDATE) VALUES ('a', 1)").TableName);
            Assert.Equal("ITEM", new DbSqlStatement("UPDATE ITEM SET NAME = 'a'").TableName);
            Assert.Equal("ITEM", new DbSqlStatement("DELETE FROM ITEM").TableName);
            Assert.Equal("ITEM", new DbSqlStatement("INSERT INTO ITEM(NAME) VALUES ('x')").TableName);
            Assert.Equal("#tmp", new DbSqlStatement("UPDATE #tmp SET A = 1").TableName);
            // The table name is found in bracketed, schema-qualified and temporary names, with or
            // without a space before the column list and with leading blanks. A SELECT gives "".
            Assert.Equal("dbo.ITEM", new DbSqlStatement("  UPDATE dbo.ITEM SET A=1").TableName);
            Assert.Equal("", new DbSqlStatement("SELECT * FROM ITEM").TableName);
            DbSqlQuery query = new DbSqlQuery("UPDATE ITEM SET NAME = @N", new DbParam("N", ColumnTypes.DbString, "a"));
            Assert.True(query.IsModifyStatement);
            Assert.Equal("ITEM", query.TableName);

            // While a scope built with true is alive, even an existing statement stops counting as
            // modifying, so the property is evaluated on each read. A nested scope built with
            // false turns counting back on until it is disposed.
            ModifyStatementsWithoutLogging outer = new ModifyStatementsWithoutLogging(true);
            Assert.False(insert.IsModifyStatement);
            using (new ModifyStatementsWithoutLogging(false))
                Assert.True(insert.IsModifyStatement);
            Assert.False(insert.IsModifyStatement);
            ModifyStatementsWithoutLogging inner = new ModifyStatementsWithoutLogging(true);
            // Disposing the outer scope makes statements count again even though the inner scope
            // built with true is still alive.
            outer.Dispose();
            Assert.True(insert.IsModifyStatement);
            inner.Dispose();
            Assert.True(insert.IsModifyStatement);
        }

        [Fact]
        public void ParamNamesLengthsAndCollections()
        {
            Assert.Equal("@Id", new DbParam("Id", ColumnTypes.DbInteger, 1).ParameterName);
            // The "@" prefix is added only when the name lacks it.
            Assert.Equal("@Id", new DbParam("@Id", ColumnTypes.DbInteger, 1).ParameterName);
            // A string parameter has a length of at least 8000, and a longer string gives its own
            // length. Asking the length of an integer parameter throws an Exception.
            Assert.Equal(8000, new DbParam("s", ColumnTypes.DbString, "short").Length);
            Assert.Equal(9000, new DbParam("s", ColumnTypes.DbString, new string('x', 9000)).Length);
            Assert.Throws<Exception>(() => new DbParam("i", ColumnTypes.DbInteger, 1).Length);

            DbParamCollection collection = new DbParamCollection();
            collection.Add("first", ColumnTypes.DbString, "a");
            collection.Add(new DbParam("second", ColumnTypes.DbInteger, 2));
            // Contains needs the "@" form of the name but ignores case.
            Assert.True(collection.Contains("@FIRST"));
            Assert.False(collection.Contains("first"));
            // The conversion to an array takes a snapshot, so a parameter added later does not
            // show up in it.
            DbParam[] array = collection;
            collection.Add("third", ColumnTypes.DbInteger, 3);
            Assert.Equal(new[] { "@first", "@second" }, array.Select(p => p.ParameterName));
        }
    }
}
