/*
 * Checks stored-procedure calls against a database holding the CALLS table and spTest. spTest
 * doubles @Number as its return value, writes @Number as text into the @Result output and inserts
 * one CALLS row per call. Each test builds its own database, so rows from one test never reach
 * another.
 */
using System;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 3: stored procedures.</summary>
    public class StoredProcedureTests
    {
        private const string Procedure =
            "CREATE PROCEDURE spTest @Number int, @Text varchar(20), @When datetime, @Result varchar(60) OUTPUT\n" +
            "AS\n" +
            "SET @Result = CONVERT(varchar, @Number)\n" +
            "INSERT INTO CALLS (NUMBER, TEXT, WHEN_AT) VALUES (@Number, @Text, @When)\n" +
            "RETURN @Number * 2";

        /// <summary>
        /// Each call gives a new database with CALLS created first and spTest installed after it.
        /// </summary>
        private static TestDatabase Database()
        {
            return new TestDatabase("CREATE TABLE CALLS (NUMBER int, TEXT varchar(20), WHEN_AT datetime)", Procedure);
        }

        [Fact]
        public void ExecStoredProcReturnsTheValueAndWritesOutputsBack()
        {
            using (var db = Database())
            {
                DateTime when = new DateTime(2021, 1, 2, 3, 4, 5);
                // Values go in by position, in spTest's declared parameter order. The null last
                // slot stands for the @Result output, and the call writes it back into this array
                // through ref.
                object[] values = { 21, "abc", when, null };
                // The RETURN value is 21 * 2, so 42.
                Assert.Equal(42, db.Connection.ExecStoredProc("spTest", ref values, false));
                Assert.Equal("21", values[3]);
                // Reading WHEN_AT back shows the datetime, seconds included, reached the table
                // unchanged.
                Assert.Equal(when, db.Connection.GetRecordset("select WHEN_AT from CALLS", false)[0].GetAsDateTime(0));
            }
        }

        [Fact]
        public void ParametersAreSetByName()
        {
            using (var db = Database())
            {
                // The parameters are listed in reverse of their declared order and still land in
                // the right columns, so they bind by name. @Result is not given.
                db.Connection.ExecStoredProcDbParams("spTest", new[]
                {
                    new DbParam("@When", ColumnTypes.DbDateTime, DateTime.Today),
                    new DbParam("@Text", ColumnTypes.DbString, "named"),
                    new DbParam("@Number", ColumnTypes.DbInteger, 5),
                }, false);
                DbRecord row = db.Connection.GetRecordset("select NUMBER, TEXT from CALLS", false)[0];
                Assert.Equal(5, row.GetAsLong(0));
                Assert.Equal("named", row.GetAsString(1));
            }
        }

        [Fact]
        public void StoredProcStatementGivesItsReturnValue()
        {
            using (var db = Database())
            {
                // When ExecSQL runs a DbSqlStoredProc, it hands back the procedure's RETURN value:
                // @Number 8 gives 16.
                object result = db.Connection.ExecSQL(new DbSqlStoredProc("spTest",
                    new DbParam("@Number", ColumnTypes.DbInteger, 8),
                    new DbParam("@Text", ColumnTypes.DbString, "s"),
                    new DbParam("@When", ColumnTypes.DbDateTime, DateTime.Today),
                    new DbParam("@Result", ColumnTypes.DbString, "")), false);
                Assert.Equal(16, result);
            }
        }

        [Fact]
        public void AParameterTypeThatIsNotMappedIsRefused()
        {
            // A procedure whose only parameter is bit. ExecStoredProc refuses it with a
            // DbCoreException that names the type in quotes.
            using (var db = new TestDatabase("CREATE PROCEDURE spBit @Flag bit AS RETURN 1"))
            {
                object[] values = { true };
                DbCoreException e = Assert.Throws<DbCoreException>(() => db.Connection.ExecStoredProc("spBit", ref values, false));
                Assert.Contains("'bit'", e.Message);
            }
        }
    }
}
