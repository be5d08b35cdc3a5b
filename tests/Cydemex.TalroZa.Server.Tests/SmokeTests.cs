using System;
using System.Data;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Smoke()
        {
            using (var db = new TestDatabase("CREATE TABLE T (ID int IDENTITY(1,1) PRIMARY KEY, NAME varchar(20) NOT NULL, CREATED datetime DEFAULT getdate(), AMOUNT decimal(10,2))"))
            {
                var c = db.Connection;
                Assert.Equal(DbDatabase.ServerVersion.Version110, c.DbDatabase.Version);
                Assert.Equal(1, c.ExecSQL("INSERT INTO T (NAME, AMOUNT) VALUES (@N, @A)", false, new DbParam("N", ColumnTypes.DbString, "a"), new DbParam("A", ColumnTypes.DbDouble, 1.5)));
                var info = c.GetTableInfo("T");
                Assert.True(info.Columns[0].IsAutoIncremental);
                Assert.True(info.Columns[2].HasDefault);
                Assert.Equal(new[] { 0 }, info.PrimaryKeyColumns);
                var rs = c.GetRecordset("select ID, NAME, CREATED, AMOUNT from T", false);
                Assert.Equal(1, rs.Count);
                Assert.Equal("a", rs[0].GetAsString(1));
                Assert.Contains("db1", c.DbDatabase.ListDatabases());
                Assert.Equal(5, c.ProcedureInfos.Count);
            }
        }
    }
}
