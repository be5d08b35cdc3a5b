/*
 * Lets an already loaded recordset be paged in memory: a private adaptor exposes the recordset's
 * Count and indexer to InMemoryPagerBase, which does the paging with the page size given to the
 * constructor.
 */
using Cydemex.TalroZa.Common.Pageing;
using DbRecord = Cydemex.TalroZa.Server.DbCore.DbRecord;

namespace Cydemex.TalroZa.Server.DbCore
{
    public class RecordsetMemoryPager<TDbRecord> : InMemoryPagerBase<TDbRecord> where TDbRecord : DbRecord
    {
        private class RecordsetAdaptor<T1> : InMemoryPagerBase<TDbRecord>.IMemoryPageableAdaptor<T1> where T1 : DbRecord
        {
            private DbRecordset<T1> recordset;

            #region IMemoryPageableAdaptor Members

            public int Count
            {
                get { return recordset.Count; }
            }

            public T1 this[int index]
            {
                get { return recordset[index]; }
            }

            #endregion

            public RecordsetAdaptor(DbRecordset<T1> Recordset)
            {
                recordset = Recordset;
            }
        }

        #region " constructors "

        /// <summary>
        /// Each Count or index read on the adaptor is passed straight to the recordset given here.
        /// </summary>
        public RecordsetMemoryPager(DbRecordset<TDbRecord> Recordset, int PageSize)
            : base(new RecordsetAdaptor<TDbRecord>(Recordset), PageSize)
        {
        }

        #endregion
    }
}
