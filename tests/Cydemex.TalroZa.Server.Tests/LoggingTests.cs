/*
 * Checks how the connection records the current user in BA_REGISTRERAD_ANV when it writes to a
 * logged table. Database builds the test database with the login source set to the web type, and
 * can mark ITEM.NAME as logged in BA_HIST_TABELL_FALT before reloading the connection's status.
 * Registrations turns the registration rows, ordered by LOP_NR, into a string of user:source pairs
 * that each test compares with its expectation.
 */
using System;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Transactions;
using Cydemex.TalroZa.Tools.Settings;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 13: user registration for logging.</summary>
    public class LoggingTests
    {
        private static TestDatabase Database(bool logging)
        {
            // The web login source is set only for construction and is reset to the unknown type
            // in finally, even if construction throws, so the setting does not outlive this
            // method.
            SessionManagementStaticSettings.LoggningsKalla = EnumInloggningsTyp.inloggningsTypWebb;
            try
            {
                TestDatabase db = new TestDatabase(Item.Create);
                if (logging)
                {
                    db.Connection.ExecSQL("INSERT INTO BA_HIST_TABELL_FALT (TABELL_NAMN, FALT_NAMN, LOGGAD) VALUES ('ITEM', 'NAME', 'J')", false);
                    db.Connection.ReloadStatus();
                }
                return db;
            }
            finally
            {
                SessionManagementStaticSettings.LoggningsKalla = EnumInloggningsTyp.inloggningsTypOkant;
            }
        }

        private static string Registrations(TestDatabase db)
        {
            DbRecordset rs = db.Connection.GetRecordset("select LOP_NR_ANV, LOP_NR_FALT_HIST_KALLA from BA_REGISTRERAD_ANV order by LOP_NR", false);
            string text = "";
            foreach (DbRecord r in rs)
                text += r.GetAsLong(0) + ":" + r.GetAsLong(1) + " ";
            return text.Trim();
        }

        [Fact]
        public void TheUserIsRegisteredOncePerConnection()
        {
            using (var db = Database(true))
            {
                db.Connection.RegisterAnvID(5);
                using (TransactionScope scope = new TransactionScope())
                {
                    db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES ('a')", true);
                    db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES ('b')", true);
                    scope.Complete();
                }
                // Two inserts in one completed transaction give a single registration row, and a
                // later insert outside the scope adds a second one; both rows carry user 5 and
                // source 2.
                Assert.Equal("5:2", Registrations(db));
                db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES ('c')", true);
                Assert.Equal("5:2 5:2", Registrations(db));
            }
        }

        [Fact]
        public void AnUnsetLoginIsRefused()
        {
            using (var db = Database(true))
            {
                // Logging is on but RegisterAnvID was never called, so the insert throws an
                // Exception with the text checked below and no registration row is written.
                Exception e = Assert.Throws<Exception>(() => db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES ('a')", true));
                Assert.Contains("Felaktig initiering", e.Message);
                Assert.Equal("", Registrations(db));
            }
        }

        [Fact]
        public void NothingIsRegisteredWithLoggingOff()
        {
            using (var db = Database(false))
            {
                // With no logged field nothing is registered, even though RegisterAnvID was never
                // called.
                db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES ('a')", true);
                Assert.Equal("", Registrations(db));
            }
        }
    }
}
