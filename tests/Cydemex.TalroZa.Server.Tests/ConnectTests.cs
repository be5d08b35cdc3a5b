/*
 * Checks how a DbCoreConnection opens against a TestDatabase: it detects the server version,
 * reports logging as off, lists databases and registers its DbDatabase in the shared DbDatabases
 * table, keyed by connection string. Other tests open connections through each constructor
 * overload, call ReloadStatus after changing logging rows by SQL, and check that timeouts, user id
 * and guid carry over to a Clone. Each test wraps its TestDatabase in using, so it is disposed
 * when the test ends.
 */
using System;
using System.IO;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Tools.Settings;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 1: connect.</summary>
    public class ConnectTests
    {
        [Fact]
        public void ConnectionOpensDetectsVersionAndListsDatabases()
        {
            using (var db = new TestDatabase())
            {
                DbDatabase database = db.Connection.DbDatabase;
                Assert.Equal(DbDatabase.ServerVersion.Version110, database.Version);
                Assert.False(database.LoggingActivated);
                Assert.Equal(new[] { "db1" }, database.ListDatabases());
                // Assert.Same requires the registry to hand back this very instance, not an equal
                // one.
                Assert.Same(database, DbDatabases.Databases[database.ConnectionString]);
            }
        }

        [Fact]
        public void EveryConstructorOpensTheDatabase()
        {
            using (var db = new TestDatabase())
            {
                // Kept so that the check further down can prove the Guid overload stores it as
                // ConnectionGuid.
                Guid ticket = Guid.NewGuid();
                // All three overloads target "db2". The final listing expects db2 next to db1 once
                // these connections have been opened.
                var connections = new[]
                {
                    new DbCoreConnection(db.Folder, "db2", "sa", "", EnumAktivtSystem.aktivtSystemEntre),
                    new DbCoreConnection(db.Folder, "db2", "sa", "", ticket),
                    new DbCoreConnection(db.Folder, "db2", "sa", "", 5, 7),
                };
                foreach (DbCoreConnection connection in connections)
                {
                    Assert.Equal(DbDatabase.ServerVersion.Version110, connection.DbDatabase.Version);
                    // A "select 1" round trip proves each connection can run commands.
                    // Convert.ToInt32 is needed because ExecuteScalar returns an object.
                    Assert.Equal(1, Convert.ToInt32(connection.ExecuteScalar("select 1", false)));
                }
                Assert.Equal(ticket, connections[1].ConnectionGuid);
                Assert.Equal(new[] { "db1", "db2" }, db.Connection.DbDatabase.ListDatabases());
            }
        }

        [Fact]
        public void CompatibilityLevelIsCheckedForA2010_2Database()
        {
            // The database is seeded with a BA_DB_VERSION row of 2010.2. Reconnecting to db1 must
            // still detect Version110.
            using (var db = new TestDatabase("CREATE TABLE BA_DB_VERSION (LOP_NR_VERSION decimal(6,1) NOT NULL)",
                "INSERT INTO BA_DB_VERSION (LOP_NR_VERSION) VALUES (2010.2)"))
            {
                var again = new DbCoreConnection(db.Folder, "db1", "sa", "");
                Assert.Equal(DbDatabase.ServerVersion.Version110, again.DbDatabase.Version);
            }
        }

        [Fact]
        public void ReloadStatusSeesLoggingTurnedOn()
        {
            using (var db = new TestDatabase())
            {
                // The row is written with plain SQL, so the cached LoggingActivated stays false
                // until ReloadStatus reads the status again.
                db.Connection.ExecSQL("INSERT INTO BA_HIST_TABELL_FALT (TABELL_NAMN, FALT_NAMN, LOGGAD) VALUES ('ITEM', 'NAME', 'J')", false);
                Assert.False(db.Connection.DbDatabase.LoggingActivated);
                db.Connection.ReloadStatus();
                Assert.True(db.Connection.DbDatabase.LoggingActivated);
            }
        }

        [Fact]
        public void CommandsGetTheDefaultTimeoutAndAClonesKeepItsTimeouts()
        {
            using (var db = new TestDatabase())
            {
                using (DataConnection connection = db.Connection.GetPersistentDataConnection())
                    Assert.Equal(DataConnectionManager.DefaultCommandTimeout, connection.CreateNewCommand().CommandTimeout);
                // Going by the asserts below, 7 becomes the connection string's Connect Timeout
                // and 30 the command timeout. Both must survive Clone.
                DbCoreConnection clone = new DbCoreConnection(db.Folder, "db1", "sa", "", 7, 30).Clone();
                using (DataConnection connection = clone.GetPersistentDataConnection())
                    Assert.Equal(30, connection.CreateNewCommand().CommandTimeout);
                Assert.Contains("Connect Timeout=7", clone.DbDatabase.ConnectionString);
            }
        }

        [Fact]
        public void CloneWorksWithTheSameUserAndGuid()
        {
            using (var db = new TestDatabase())
            {
                // Guid and user id are set on the original first, so the clone can only have them
                // by copying.
                db.Connection.ConnectionGuid = Guid.NewGuid();
                db.Connection.RegisterAnvID(42);
                DbCoreConnection clone = db.Connection.Clone();
                Assert.Equal(42, clone.LoginInfo.LopNrAnv);
                Assert.Equal(db.Connection.ConnectionGuid, clone.ConnectionGuid);
                // The clone is expected to carry five procedure infos.
                Assert.Equal(5, clone.ProcedureInfos.Count);
            }
        }
    }
}
