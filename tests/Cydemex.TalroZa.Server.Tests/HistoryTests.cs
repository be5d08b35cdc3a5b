/*
 * Checks that a history record written through its typed accessors reads back the same after a
 * save and a reload. The nested factory fills in the table description that DbHistoryRecordFactory
 * works from. The test then goes from the factory to an empty recordset, adds a record, calls
 * Save, and reloads with a where clause. The assertions cover the null flag of HISTORIK_TILLTID,
 * the changed flag (set by a write, clear after a load) and the identity value 1 that the insert
 * produces.
 */
using System;
using System.Collections;
using System.Data;
using Cydemex.TalroZa.Server.DbCore;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 14: history records.</summary>
    public class HistoryTests
    {
        /// <summary>A history table's factory, in the form the server generates.</summary>
        private sealed class HistFactory : DbHistoryRecordFactory
        {
            /// <summary>
            /// Fills in the protected description fields of the base factory. The order of
            /// m_Columns matches the columns of the test's CREATE TABLE, and LOP_NR_IDENTITY, the
            /// first of them, is the IDENTITY column.
            /// </summary>
            public HistFactory(DbCoreConnection connection)
                : base(connection)
            {
                m_Schema = "dbo";
                m_TableName = "HIST";
                m_Columns = new[] { "LOP_NR_IDENTITY", "HISTORIK_FOMTID", "HISTORIK_TILLTID", "HISTORIK_ERSATT_AV", "HISTORIK_LOP_NR_ANV", "HISTORIK_LOGDATUM" };
                m_IdentityColumn = DbHistoryRecord.cLOP_NR_IDENTITY;
                m_SelectMax = false;
            }

            /// <summary>
            /// The three column-list and paging overloads are not reached by this test; each one
            /// throws NotSupportedException if called.
            /// </summary>
            public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int[] Columns, string FreeSQL, params DbParam[] Params)
            {
                throw new NotSupportedException();
            }

            public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int[] Columns, string FreeSQL, string OrderBy, DbParam[] Params)
            {
                throw new NotSupportedException();
            }

            public override DbRecordset CreateDbRecordset(DbRecordFactory recordFactory, int PageNumber, int PageSize, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBySQL, params DbParam[] Params)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// A fresh HistFactory on the new connection carries the whole description, because
            /// every description field is set in the constructor.
            /// </summary>
            public override DbRecordFactory CreateCopy(DbCoreConnection connection)
            {
                return new HistFactory(connection);
            }
        }

        [Fact]
        public void HistoryRecordsSaveAndLoadThroughTheirAccessors()
        {
            // The columns follow m_Columns in the same order. IDENTITY(1,1) gives the first saved
            // row the value 1, which the assertion after Save expects on the record.
            using (var db = new TestDatabase("CREATE TABLE HIST (LOP_NR_IDENTITY int IDENTITY(1,1) PRIMARY KEY, HISTORIK_FOMTID datetime NULL, " +
                "HISTORIK_TILLTID datetime NULL, HISTORIK_ERSATT_AV int NULL, HISTORIK_LOP_NR_ANV int NULL, HISTORIK_LOGDATUM datetime NULL)"))
            {
                HistFactory f = new HistFactory(db.Connection);
                DbHistoryRecordset rs = f.CreateEmptyRecordset();
                DbHistoryRecord r = rs.Add();
                DateTime from = new DateTime(2020, 1, 1), logged = new DateTime(2020, 2, 3, 4, 5, 6);
                r.fHISTORIK_FOMTID = from;
                // HISTORIK_TILLTID is written as NULL through its IsNull flag, and after the
                // reload the same flag is expected to be true.
                r.fHISTORIK_TILLTIDIsNull = true;
                r.fHISTORIK_ERSATT_AV = 3;
                r.fHISTORIK_LOP_NR_ANV = 17;
                r.fHISTORIK_LOGDATUM = logged;
                Assert.True(r.fHISTORIK_FOMTIDIsChanged);
                rs.Save();
                Assert.Equal(1, r.fLOP_NR_IDENTITY);

                DbHistoryRecord loaded = f.LoadRecordset("LOP_NR_IDENTITY = 1")[0];
                Assert.Equal(from, loaded.fHISTORIK_FOMTID);
                Assert.True(loaded.fHISTORIK_TILLTIDIsNull);
                Assert.Equal(3, loaded.fHISTORIK_ERSATT_AV);
                Assert.Equal(17, loaded.fHISTORIK_LOP_NR_ANV);
                Assert.Equal(logged, loaded.fHISTORIK_LOGDATUM);
                // A freshly loaded record is expected to report no change, unlike the written
                // record before Save, and its identity column is expected to be non-null.
                Assert.False(loaded.fHISTORIK_FOMTIDIsChanged);
                Assert.False(loaded.fLOP_NR_IDENTITYIsNull);
            }
        }
    }
}
