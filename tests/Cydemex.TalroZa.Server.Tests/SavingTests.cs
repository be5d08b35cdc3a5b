/*
 * Tests that edit records in memory, save them to a test database and check the rows written, with
 * each test building its tables in a disposable TestDatabase. Most tests load or create a
 * recordset through a TableFactory, change records with the SetAs methods and then call Save on
 * the record or the recordset. The assertions then check the key, default and error values written
 * back into the records, the change flags, and the rows counted straight from the database. Other
 * tests cover cancel, delete, record events, blob streaming, copying and value conversion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 6: editing and saving.</summary>
    public class SavingTests
    {
        /// <summary>
        /// Counts ITEM rows matching a raw SQL condition, so a test can see what Save really wrote
        /// instead of trusting the in-memory record.
        /// </summary>
        private static int Count(TestDatabase db, string where)
        {
            return Convert.ToInt32(db.Connection.ExecuteScalar("select count(*) from ITEM where " + where, false));
        }

        [Fact]
        public void AddedRecordIsInsertedWithTheNextKeyAndItsDefaults()
        {
            // Two rows already exist with IDs 1 and 2, so the added record must receive 3.
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 1);
                TableRecordset rs = Item.Factory(db.Connection).CreateEmptyRecordset();
                TableRecord r = rs.Add();
                r.SetAsString(Item.NAME, "new");
                r.SetAsDouble(Item.AMOUNT, 3.25);
                rs.Save();
                // The record reads back the key and the CREATED default that the server produced,
                // and IsNew turns false once the insert succeeds.
                Assert.Equal(3, r.GetAsLong(Item.ID));
                Assert.Equal(DateTime.Today, r.GetAsDateTime(Item.CREATED).Date);
                Assert.False(r.IsNew);
                Assert.Equal(1, Count(db, "ID = 3 AND NAME = 'new' AND AMOUNT = 3.25"));
            }
        }

        [Fact]
        public void KeyComesFromTheIdentityOrFromSelectMax()
        {
            using (var db = new TestDatabase(Item.Create, "CREATE TABLE PLAIN (ID int NOT NULL PRIMARY KEY, NAME varchar(10) NULL)", "INSERT INTO PLAIN (ID, NAME) VALUES (7, 'a')"))
            {
                // Rows get IDs 1, 2 and 3, and then ID 3 is deleted. An identity column still
                // hands out 4 next, while the highest remaining key plus one would give 3, so the
                // asserted 4 shows the key came from the identity.
                Item.Insert(db.Connection, "a", 1, "b", 1, "c", 1);
                db.Connection.ExecSQL("DELETE FROM ITEM WHERE ID = 3", false);
                TableFactory f = Item.Factory(db.Connection);
                TableRecord r = f.CreateEmptyRecordset().Add();
                r.SetAsString(Item.NAME, "d");
                r.Save();
                Assert.Equal(4, r.GetAsLong(Item.ID));
                Assert.Equal(DateTime.Today, r.GetAsDateTime(Item.CREATED).Date);

                // PLAIN has no identity and its highest key is 7, so the key is worked out as 8.
                TableRecord p = new TableFactory(db.Connection, "PLAIN", 0, "ID", "NAME").CreateEmptyRecordset().Add();
                p.SetAsString(1, "b");
                p.Save();
                Assert.Equal(8, p.GetAsLong(0));

                // With SelectMax on the identity table, the save fails with the server's
                // SqlException, which is kept in Error, and the record stays new.
                f.SelectMax = true;
                TableRecord s = f.CreateEmptyRecordset().Add();
                s.SetAsString(Item.NAME, "e");
                Assert.Throws<DbCoreException>(() => s.Save());
                Assert.Equal(544, ((SqlException)s.Error).Number);
                Assert.True(s.IsNew);
            }
        }

        [Fact]
        public void UpdateWritesOnlyTheChangedColumns()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1);
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset();
                // CATEGORY is changed behind the loaded recordset. Because Save writes only the
                // changed NAME column, the external value 9 survives.
                db.Connection.ExecSQL("UPDATE ITEM SET CATEGORY = 9", false);
                rs[0].SetAsString(Item.NAME, "changed");
                Assert.True(rs[0].GetIsFieldChanged(Item.NAME));
                Assert.False(rs[0].GetIsFieldChanged(Item.CATEGORY));
                rs.Save();
                Assert.Equal(1, Count(db, "NAME = 'changed' AND CATEGORY = 9"));
                Assert.False(rs[0].IsChanged);
            }
        }

        [Fact]
        public void DeleteAtOnceOrOnSaveRemovesRowAndRecord()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 1);
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset("", "ID");
                // Passing true deletes the row in the database at once and drops the record from
                // the recordset.
                rs.Delete(0, true);
                Assert.Single(rs);
                Assert.Equal(0, Count(db, "NAME = 'a'"));
                // Passing false only marks the record. The row stays until Save, which removes
                // both the row and the record.
                rs[0].Delete(false);
                Assert.Equal(1, Count(db, "NAME = 'b'"));
                rs.Save();
                Assert.Empty(rs);
                Assert.Equal(0, Count(db, "1 = 1"));
            }
        }

        [Fact]
        public void CancelRestoresValuesAndDropsANewRecord()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1);
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset();
                // The two edits followed by Cancel restore the loaded value "a", not the
                // intermediate "x", and the added record is removed.
                rs[0].SetAsString(Item.NAME, "x");
                rs[0].SetAsString(Item.NAME, "y");
                rs.Add().SetAsString(Item.NAME, "new");
                rs.Cancel();
                Assert.Single(rs);
                Assert.Equal("a", rs[0].GetAsString(Item.NAME));
                Assert.False(rs[0].IsChanged);
                // Cancel also undoes a pending delete, so the following Save keeps the row.
                rs.Delete(0);
                rs.Cancel();
                rs.Save();
                Assert.False(rs[0].IsDeleted);
                Assert.Equal(1, Count(db, "1 = 1"));
            }
        }

        [Fact]
        public void AFailingRecordKeepsItsErrorWhileTheOthersAreSaved()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecordset rs = Item.Factory(db.Connection).CreateEmptyRecordset();
                TableRecord bad = rs.Add();
                // The null names make these two inserts fail, while the third record still saves.
                bad.SetAsStringN(Item.NAME, null);
                TableRecord bad2 = rs.Add();
                bad2.SetAsStringN(Item.NAME, null);
                rs.Add().SetAsString(Item.NAME, "good");
                DbCoreException e = Assert.Throws<DbCoreException>(() => rs.Save());
                // The exception message has one line per failing record, two here. Each failing
                // record keeps its error and stays new.
                Assert.Equal(2, e.Message.Split(Environment.NewLine).Length);
                Assert.True(bad.IsError);
                Assert.NotNull(bad.Error);
                Assert.True(bad.IsNew);
                Assert.False(rs[2].IsError);
                Assert.Equal(1, Count(db, "NAME = 'good'"));
            }
        }

        [Fact]
        public void AViewsRecordIsRefused()
        {
            using (var db = new TestDatabase(Item.Create, "CREATE VIEW ITEMVIEW AS SELECT ID, NAME FROM ITEM"))
            {
                Item.Insert(db.Connection, "a", 1);
                // Marking the factory as a view makes Save refuse the changed record with an
                // exception whose message contains the asserted text.
                TableFactory f = new TableFactory(db.Connection, "ITEMVIEW", 0, "ID", "NAME") { Type = DbTableType.View };
                TableRecordset rs = f.LoadRecordset();
                rs[0].SetAsString(1, "b");
                DbCoreException e = Assert.Throws<DbCoreException>(() => rs.Save());
                Assert.Contains("vyer", e.Message);
            }
        }

        /// <summary>
        /// Records the name of every callback in the order it arrives, so the test can compare the
        /// full event sequence.
        /// </summary>
        private sealed class Listener : IDbRecordEvents
        {
            public readonly List<string> Events = new List<string>();
            public void OnSave(DbRecord Sender) { Events.Add("Save"); }
            public void OnSaveCompleted(DbRecord Sender) { Events.Add("SaveCompleted"); }
            public void OnBeforeSave(DbRecord Sender) { Events.Add("BeforeSave"); }
            public void OnAfterSave(DbRecord Sender) { Events.Add("AfterSave"); }
            public void OnBeforeInsert(DbRecord Sender) { Events.Add("BeforeInsert"); }
            public void OnAfterInsert(DbRecord Sender) { Events.Add("AfterInsert"); }
            public void OnBeforeUpdate(DbRecord Sender) { Events.Add("BeforeUpdate"); }
            public void OnAfterUpdate(DbRecord Sender) { Events.Add("AfterUpdate"); }
            public void OnBeforeDelete(DbRecord Sender) { Events.Add("BeforeDelete"); }
            public void OnAfterDelete(DbRecord Sender) { Events.Add("AfterDelete"); }
            public void OnFieldChanged(DbRecord Sender, int Index) { Events.Add("FieldChanged" + Index); }
        }

        [Fact]
        public void RecordEventsFireInOrder()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecord r = Item.Factory(db.Connection).CreateEmptyRecordset().Add();
                Listener listener = new Listener();
                r.RegisterEventListner(listener);
                List<int> changed = new List<int>();
                r.EventFieldChanged += (rec, index) => changed.Add(index);
                // NAME is field index 1 and CATEGORY is index 6, which is where "FieldChanged1"
                // and "FieldChanged6" come from.
                r.SetAsString(Item.NAME, "a");
                r.Save();
                r.SetAsLong(Item.CATEGORY, 2);
                // The second Save is an update because the first one cleared IsNew. The
                // parameterless Delete then runs a full save cycle with the delete events.
                r.Save();
                r.Delete();
                Assert.Equal(new[] { "FieldChanged1", "Save", "BeforeSave", "BeforeInsert", "AfterInsert", "AfterSave", "SaveCompleted",
                    "FieldChanged6", "Save", "BeforeSave", "BeforeUpdate", "AfterUpdate", "AfterSave", "SaveCompleted",
                    "Save", "BeforeSave", "BeforeDelete", "AfterDelete", "AfterSave", "SaveCompleted" }, listener.Events);
                Assert.Equal(new[] { Item.NAME, Item.CATEGORY }, changed);
            }
        }

        [Fact]
        public void BlobWriterAndReaderRoundTripThroughTheDatabase()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableFactory f = Item.Factory(db.Connection);
                TableRecord r = f.CreateEmptyRecordset().Add();
                r.SetAsString(Item.NAME, "blob");
                // The writer is given a length of 5, so only the first 5 of the 6 appended bytes
                // are stored. Its Save also inserts the new record, which is why a fresh load
                // finds it.
                DbCoreBlobWriter writer = r.GetBlobWriter(Item.DATA, 5);
                writer.AppendChunk(new byte[] { 1, 2, 3 });
                writer.AppendChunk(new byte[] { 4, 5, 6 });
                writer.Save();

                DbCoreBlobReader reader = f.LoadRecordset()[0].GetBlobReader(Item.DATA);
                Assert.Equal(5, reader.GetCount());
                // Reading in chunks of 3 returns 3 bytes, then the remaining 2 bytes, then null
                // once the data is used up.
                Assert.Equal(new byte[] { 1, 2, 3 }, reader.GetChunk(3));
                Assert.Equal(new byte[] { 4, 5 }, reader.GetChunk(3));
                Assert.Null(reader.GetChunk(3));
            }
        }

        [Fact]
        public void CopyFromCopyAndToDataTable()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2, "c", 1);
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset("", "ID");

                // The filter copies the records with category 1, which are "a" and "c". The copies
                // come back unchanged.
                DbRecordset copy = rs.Copy(new[] { new CVal(Item.CATEGORY, 1) });
                Assert.Equal(2, copy.Count);
                Assert.Equal("c", copy[1].GetAsString(Item.NAME));
                Assert.False(copy[1].IsChanged);

                // CopyFrom with false copies the values as edits, so NAME shows as changed.
                rs[0].CopyFrom(rs[1], false);
                Assert.Equal("b", rs[0].GetAsString(Item.NAME));
                Assert.True(rs[0].GetIsFieldChanged(Item.NAME));

                DataTable table = rs.ToDataTable();
                // The DataTable takes the schema-qualified table name and keeps the typed values,
                // such as the int 3 in ID.
                Assert.Equal("[dbo].[ITEM]", table.TableName);
                Assert.Equal(3, table.Rows.Count);
                Assert.Equal(3, table.Rows[2]["ID"]);
                Assert.Equal("c", table.Rows[2]["NAME"]);
            }
        }

        [Fact]
        public void CopiesKeepNullsBinaryBytesAndTheRecordStatus()
        {
            using (var db = new TestDatabase("CREATE TABLE T (ID int NOT NULL PRIMARY KEY, NAME varchar(10) NULL, DATA varbinary(10) NULL, SMALL tinyint NULL)",
                "INSERT INTO T (ID, NAME, SMALL) VALUES (1, 'a', 7)", "INSERT INTO T (ID) VALUES (2)", "INSERT INTO T (ID, NAME) VALUES (3, 'c')"))
            {
                db.Connection.ExecSQL("UPDATE T SET DATA = @D WHERE ID = 1", false, new DbParam("D", ColumnTypes.DbBinary, new byte[] { 1, 2 }));
                TableRecordset rs = new TableFactory(db.Connection, "T", 0, "ID", "NAME", "DATA", "SMALL").LoadRecordset("", "ID");
                // The copy keeps the binary bytes, and the tinyint comes back as a byte.
                DbRecordset copy = rs.Copy(new[] { new CVal(0, 1) });
                Assert.Equal(new byte[] { 1, 2 }, copy[0].GetAsBinaryN(2));
                Assert.Equal((byte)7, copy[0].GetAsObject(3));

                // CopyFrom with true copies the whole source, including the key and the null NAME,
                // and takes its values as the originals. The record is therefore unchanged, and
                // after a later edit the original values read as "" for NAME and "2" for ID.
                rs[0].CopyFrom(rs[1], true);
                Assert.Null(rs[0].GetAsStringN(1));
                Assert.False(rs[0].IsChanged);
                rs[0].SetAsString(1, "x");
                Assert.Equal("", rs[0].GetOriginalValueAsString(1));
                Assert.Equal("2", rs[0].GetOriginalValueAsString(0));

                rs[2].SetAsLong(3, 4);
                // A copy with true leaves the earlier change mark on SMALL, while ID, NAME and
                // DATA show as unchanged.
                rs[2].CopyFrom(rs[1], true);
                Assert.Equal(new[] { false, false, false, true }, new[] { 0, 1, 2, 3 }.Select(rs[2].GetIsFieldChanged));
            }
        }

        [Fact]
        public void InsertsReadDefaultsBeforeTheKeyBackAndNeedNoKey()
        {
            using (var db = new TestDatabase("CREATE TABLE T2 (NAME varchar(10) NULL, CREATED datetime NOT NULL DEFAULT getdate(), ID int NOT NULL PRIMARY KEY)",
                "CREATE TABLE T3 (NAME varchar(10) NULL, CREATED datetime NOT NULL DEFAULT getdate(), ID int IDENTITY(1,1) PRIMARY KEY)",
                "CREATE TABLE NOKEY (NAME varchar(10) NULL)"))
            {
                // In both tables the key is the last column. T2 takes 1 as the highest existing
                // key plus one on an empty table, and T3 takes 1 from its identity. In both cases
                // the CREATED default placed before the key is read back as well.
                foreach (TableFactory f in new[] { new TableFactory(db.Connection, "T2", 2, "NAME", "CREATED", "ID"), new TableFactory(db.Connection, "T3", 2, "NAME", "CREATED", "ID") { SelectMax = false } })
                {
                    TableRecord r = f.CreateEmptyRecordset().Add();
                    r.SetAsString(0, "a");
                    r.Save();
                    Assert.Equal(1, r.GetAsLong(2));
                    Assert.Equal(DateTime.Today, r.GetAsDateTime(1).Date);
                }
                // A key index of -1 saves into a table without a key.
                TableRecordset rs = new TableFactory(db.Connection, "NOKEY", -1, "NAME").CreateEmptyRecordset();
                rs.Add().SetAsString(0, "n");
                rs.Save();
                Assert.Equal("n", db.Connection.ExecuteScalar("select NAME from NOKEY", false));
            }
        }

        [Fact]
        public void UniqueIdJoinsATwoColumnKey()
        {
            using (var db = new TestDatabase("CREATE TABLE PAIR (A int NOT NULL, B int NOT NULL, NAME varchar(10) NULL, PRIMARY KEY (A, B))",
                "INSERT INTO PAIR (A, B, NAME) VALUES (1, 2, 'x')"))
            {
                TableFactory f = new TableFactory(db.Connection, "PAIR", -1, "A", "B", "NAME");
                TableRecord r = f.LoadRecordset()[0];
                // The UniqueID joins the two key values with "@", and the update finds the row by
                // both of them.
                Assert.Equal("1@2", r.UniqueID);
                r.SetAsString(2, "y");
                r.Save();
                Assert.Equal("y", db.Connection.ExecuteScalar("select NAME from PAIR where A = 1 and B = 2", false));
            }
        }

        [Fact]
        public void SetAsNWithNullStoresNull()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1);
                TableRecord r = Item.Factory(db.Connection).LoadRecordset()[0];
                // The N setters write DB null when given null, and they write a value normally
                // when given one.
                r.SetAsLongN(Item.CATEGORY, null);
                r.SetAsDoubleN(Item.AMOUNT, null);
                r.SetAsBooleanN(Item.ACTIVE, true);
                r.Save();
                Assert.Equal(1, Count(db, "CATEGORY IS NULL AND AMOUNT IS NULL AND ACTIVE = 1"));
            }
        }

        [Fact]
        public void ValuesConvertAsTheVectorAndFieldValueSay()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                TableRecord r = Item.Factory(db.Connection).CreateEmptyRecordset().Add();
                // GetAsString trims the trailing spaces. A non-numeric string reads as 0 through
                // GetAsLong, an unset date reads as DateTime.MinValue, and an unset number reads
                // as "" through GetAsString.
                r.SetAsString(Item.NAME, "ab  ");
                Assert.Equal("ab", r.GetAsString(Item.NAME));
                Assert.Equal(0, r.GetAsLong(Item.NAME));
                Assert.Equal(DateTime.MinValue, r.GetAsDateTime(Item.CREATED));
                Assert.Equal("", r.GetAsString(Item.CATEGORY));

                // DbFieldValue converts implicitly from and to int and explicitly to double. When
                // it is built from a plain value, it has no Column.
                DbFieldValue<int> value = 8;
                int plain = value;
                Assert.Equal(8, plain);
                Assert.Null(value.Column);
                Assert.Equal(8.0, (double)value);
            }
        }
    }
}
