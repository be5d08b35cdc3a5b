using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Cydemex.TalroZa.Server.DbCore;

namespace Cydemex.TalroZa.Server.Example
{
    /// <summary>
    /// The record factory, recordset and record of the table PERSON, in the form the server
    /// generates for each table.
    /// </summary>
    public class PersonFactory : DbRecordFactory<PersonRecordset, PersonRecord>
    {
        /// <summary>
        /// The order of m_Columns must match the index constants in PersonRecord, because every
        /// record property reads its column by position. For example, cNAME = 1 selects "NAME". The
        /// identity column is given by that index as well, so cID = 0 means "ID".
        /// </summary>
        public PersonFactory(DbCoreConnection connection)
            : base(connection)
        {
            m_Schema = "dbo";
            m_TableName = "PERSON";
            m_Columns = new[] { "ID", "NAME", "CITY", "CREATED" };
            m_IdentityColumn = PersonRecord.cID;
        }

        /// <summary>
        /// The first overload builds an empty new record. The second fills one from a reader row,
        /// with loadedColumns marking which of the four columns that row holds.
        /// </summary>
        public override DbRecord CreateDbRecord(DbRecordset recordset) { return new PersonRecord(recordset); }
        public override DbRecord CreateDbRecord(DbRecordset recordset, IDataRecord rec, BitArray loadedColumns) { return new PersonRecord(recordset, rec, loadedColumns); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, object[] conditions, object[] orderBy) { return new PersonRecordset(f, conditions, orderBy, false); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, DbSqlStatement statement, DataConnection connection) { return new PersonRecordset(f, statement, connection, false); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, CVal[] conditions, OBVal[] orderBy) { return new PersonRecordset(f, conditions, orderBy, false); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, string whereSql, string orderBy) { return new PersonRecordset(f, whereSql, orderBy, false); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, DbRecordset.CreateEmptyFlags emptyFlags) { return new PersonRecordset(f, emptyFlags, false); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, string whereSql, string orderBy, params DbParam[] prms) { return new PersonRecordset(f, whereSql, orderBy, false, prms); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, int page, int size, string whereSql, string orderBy, params DbParam[] prms) { return new PersonRecordset(f, page, size, whereSql, orderBy, false, prms); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, int[] columns, string freeSql, params DbParam[] prms) { return new PersonRecordset(f, columns, freeSql, false, prms); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, int[] columns, string freeSql, string orderBy, DbParam[] prms) { return new PersonRecordset(f, columns, "SELECT {COLUMNS} FROM {TABLE} WHERE " + freeSql + " ORDER BY " + orderBy, false, prms); }
        public override DbRecordset CreateDbRecordset(DbRecordFactory f, int page, int size, int[] columns, DbJoinTypeEnum joinType, string tableJoin, string freeSql, string orderBy, params DbParam[] prms) { return new PersonRecordset(f, page, size, columns, joinType, tableJoin, freeSql, orderBy, false, prms); }
        /// <summary>
        /// Gives a factory bound to another connection; the constructor sets the same schema, table
        /// and columns again.
        /// </summary>
        public override DbRecordFactory CreateCopy(DbCoreConnection connection) { return new PersonFactory(connection); }
    }

    /// <summary>
    /// Adds no behaviour: each constructor hands its arguments, in order, to
    /// DbRecordset&lt;PersonRecord&gt;.
    /// </summary>
    public class PersonRecordset : DbRecordset<PersonRecord>
    {
        public PersonRecordset(DbRecordFactory f, object[] c, object[] o, bool l) : base(f, c, o, l) { }
        public PersonRecordset(DbRecordFactory f, DbSqlStatement s, DataConnection d, bool l) : base(f, s, d, l) { }
        public PersonRecordset(DbRecordFactory f, CVal[] c, OBVal[] o, bool l) : base(f, c, o, l) { }
        public PersonRecordset(DbRecordFactory f, string w, string o, bool l) : base(f, w, o, l) { }
        public PersonRecordset(DbRecordFactory f, CreateEmptyFlags e, bool l) : base(f, e, l) { }
        public PersonRecordset(DbRecordFactory f, string w, string o, bool l, params DbParam[] p) : base(f, w, o, l, p) { }
        public PersonRecordset(DbRecordFactory f, int n, int s, string w, string o, bool l, params DbParam[] p) : base(f, n, s, w, o, l, p) { }
        public PersonRecordset(DbRecordFactory f, int[] c, string q, bool l, params DbParam[] p) : base(f, c, q, l, p) { }
        public PersonRecordset(DbRecordFactory f, int n, int s, int[] c, DbJoinTypeEnum j, string t, string q, string o, bool l, params DbParam[] p)
            : base(f, n, s, c, j, t, q, o, l, p) { }
    }

    public class PersonRecord : DbRecord<PersonRecordset>
    {
        /// <summary>
        /// Positions in the factory's m_Columns array, used by every field property below.
        /// </summary>
        public const int cID = 0, cNAME = 1, cCITY = 2, cCREATED = 3;

        public PersonRecord(DbRecordset recordset) : base(recordset) { }
        public PersonRecord(DbRecordset recordset, IDataRecord rec, BitArray loadedColumns) : base(recordset, rec, loadedColumns) { }

        /// <summary>
        /// ID and CREATED have no setter. CREATED is filled by the default getdate() in the table
        /// definition, so both are read only after Save.
        /// </summary>
        public int fID { get { return GetAsLong(cID); } }
        public string fNAME { get { return GetAsString(cNAME); } set { SetAsString(cNAME, value); } }
        public string fCITY { get { return GetAsString(cCITY); } set { SetAsString(cCITY, value); } }
        public DateTime fCREATED { get { return GetAsDateTime(cCREATED); } }
    }

    /// <summary>A database lock on one person.</summary>
    public class PersonLock : DbLockBase
    {
        /// <summary>
        /// Each lock object gets a new Guid, and its name is built from the person's ID: ID 3 gives
        /// "PERSON.3".
        /// </summary>
        public PersonLock(DbCoreConnection connection, int personId)
            : base(connection, Guid.NewGuid(), "PERSON." + personId, 0)
        {
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // SQL Server is replaced here by the stand-in in stubs/SqlServer: a folder is the server.
            string server = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "backend-example-" + Guid.NewGuid().ToString("N"));
            // The database is "example", with user "sa" and an empty password.
            DbCoreConnection connection = new DbCoreConnection(server, "example", "sa", "");
            Console.WriteLine("Connected to {0}, server version {1}", server, connection.DbDatabase.Version);

            string sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DbCore.sql"));
            // GO separates batches and is not T-SQL itself, so the script is cut at lines holding
            // only GO; Multiline makes ^ and $ match at each line. Pieces that are blank, such as
            // the text after a final GO, are skipped.
            foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline))
                if (batch.Trim().Length > 0)
                    connection.ExecSQL(batch, false);
            connection.ExecSQL("CREATE TABLE PERSON (ID int NOT NULL PRIMARY KEY, NAME varchar(40) NOT NULL, CITY varchar(40) NULL, CREATED datetime NOT NULL DEFAULT getdate())", false);
            Console.WriteLine("Installed DbCore.sql and the table PERSON; procedures: {0}", connection.ProcedureInfos.Count);

            PersonFactory persons = new PersonFactory(connection);
            PersonRecordset added = persons.CreateEmptyRecordset();
            foreach (string[] person in new[] { new[] { "Anna", "Lund" }, new[] { "Bo", "Malmö" }, new[] { "Cecilia", "Lund" } })
            {
                PersonRecord record = added.Add();
                record.fNAME = person[0];
                record.fCITY = person[1];
            }
            added.Save();
            // After Save, each record is printed with its ID and CREATED values.
            foreach (PersonRecord record in added)
                Console.WriteLine("Saved {0} with ID {1}, created {2:yyyy-MM-dd}", record.fNAME, record.fID, record.fCREATED);

            // The DbParam named "CITY" binds @CITY in the WHERE text. With the three saved people,
            // "NAME DESC" gives Cecilia and then Anna, so inLund[0] is Cecilia.
            PersonRecordset inLund = persons.LoadRecordset("CITY = @CITY", "NAME DESC", new DbParam("CITY", ColumnTypes.DbString, "Lund"));
            Console.WriteLine("In Lund, by name descending: {0}, {1}", inLund[0].fNAME, inLund[1].fNAME);

            // Moves Cecilia to Ystad. GetCount then uses a literal condition rather than a
            // parameter and counts the people still in Lund. inLund[0] still refers to Cecilia
            // afterwards, and the lock below uses her ID.
            inLund[0].fCITY = "Ystad";
            inLund.Save();
            Console.WriteLine("Moved {0}; people in Lund now: {1}", inLund[0].fNAME, persons.GetCount("CITY = 'Lund'"));

            // Page size 2. Ordered by NAME, the three rows are Anna, Bo and Cecilia, which makes
            // two pages. Pages are numbered from 0, so pager[1] is the second page and holds
            // Cecilia alone.
            SQLPager<PersonRecordset, PersonRecord> pager = persons.GetPager(2, null, "SELECT {COLUMNS} FROM {TABLEJOIN} WHERE ID > 0", "NAME");
            Cydemex.TalroZa.Common.Pageing.IPage<PersonRecord> page = pager[1];
            Console.WriteLine("Page 2 of {0} holds {1} person(s): {2}", pager.PageCount, page.Count, page[0].fNAME);

            // The using block disposes the lock object when it ends, after the explicit release.
            using (PersonLock personLock = new PersonLock(connection, inLund[0].fID))
            {
                personLock.AquireLock();
                // Prints what HasLock reports while the lock is held.
                Console.WriteLine("Lock on {0} taken: {1}", inLund[0].fNAME, personLock.HasLock());
                personLock.ReleaseLock();
                Console.WriteLine("Lock released, still locked: {0}", personLock.IsLocked());
            }
        }
    }
}
