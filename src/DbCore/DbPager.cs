using System;
using Cydemex.TalroZa.Common;
using Cydemex.TalroZa.Common.Pageing;
using Cydemex.TalroZa.Server.Transactions;
using System.Data;
using System.Collections.Generic;
using System.Collections;

namespace Cydemex.TalroZa.Server.DbCore
{

	/// <summary>
	/// Loads one page at a time from the database through the record factory and keeps only the
	/// last loaded page.
	/// </summary>
	public class SQLPager<TDbRecordSet,TDbRecord> : IPager< TDbRecord> where TDbRecord : DbRecord where TDbRecordSet :DbRecordset<TDbRecord>
	{
		#region "Private variables"
		private String freeSql, orderBy;
		private int pageSize;
		private int[] columns;
		private DbParam[] parameters;
		private String tableJoin;
		private DbJoinTypeEnum dbJoinType;
		private IPage<TDbRecord> currentPage;
		private int currentPageIndex, recordCount;

		private DbRecordFactory<TDbRecordSet, TDbRecord> recordFactory;

		#endregion

		#region "Constructors"
		/// <summary>
		/// Initializes a new instance of the <see cref="SQLPager"/> class.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <param name="Columns">The columns.</param>
		/// <param name="joinType">Type of the join.</param>
		/// <param name="TableJoin">The table join all databasetables separated by comma.</param>
		/// <param name="FreeSQL">The free SQL. This should contain after the where statement</param>
		/// <param name="OrderBy">The order by.</param>
		/// <param name="PageSize">Size of the page.</param>
		/// <param name="Parameters">The parameters.</param>
		public SQLPager(DbRecordFactory<TDbRecordSet, TDbRecord> factory, int[] Columns, DbJoinTypeEnum joinType, string TableJoin, string FreeSQL, string OrderBy, int PageSize, DbParam[] Parameters)
		{
			currentPage = null;
			// int.MinValue marks "not loaded yet"; valid page indexes and counts are never
			// negative.
			currentPageIndex = int.MinValue;
			recordCount = int.MinValue;

			recordFactory = factory;
			freeSql = FreeSQL;
			orderBy = OrderBy;
			parameters = Parameters;
			pageSize = PageSize;
			columns = Columns;
			tableJoin = TableJoin;
			dbJoinType = joinType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SQLPager"/> class.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <param name="Columns">The columns.</param>
		/// <param name="joinType">Type of the join.</param>
		/// <param name="FreeSQL">The free SQL. This should contain after the where statement</param>
		/// <param name="OrderBy">The order by.</param>
		/// <param name="PageSize">Size of the page.</param>
		/// <param name="Parameters">The parameters.</param>
		public SQLPager(DbRecordFactory<TDbRecordSet, TDbRecord> factory, int[] Columns, DbJoinTypeEnum joinType, string FreeSQL, string OrderBy, int PageSize, DbParam[] Parameters)
			: this(factory, Columns, joinType, factory.SchemaTableName, FreeSQL, OrderBy, PageSize, Parameters)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SQLPager"/> class with joinType
		/// DbJoinTypeEnum.Default.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <param name="Columns">The columns.</param>
		/// <param name="TableJoin">The table join - all databasetables separated by comma.</param>
		/// <param name="FreeSQL">The free SQL. This should contain after the where statement</param>
		/// <param name="OrderBy">The order by.</param>
		/// <param name="PageSize">Size of the page.</param>
		/// <param name="Parameters">The parameters.</param>
		public SQLPager(DbRecordFactory<TDbRecordSet, TDbRecord> factory, int[] Columns, string TableJoin, string FreeSQL, string OrderBy, int PageSize, DbParam[] Parameters)
			: this(factory, Columns, DbJoinTypeEnum.Default, TableJoin, FreeSQL, OrderBy, PageSize, Parameters)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SQLPager"/> class with joinType
		/// DbJoinTypeEnum.Default.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <param name="Columns">The columns.</param>
		/// <param name="FreeSQL">The free SQL. This should contain after the where statement</param>
		/// <param name="OrderBy">The order by.</param>
		/// <param name="PageSize">Size of the page.</param>
		/// <param name="Parameters">The parameters.</param>
		public SQLPager(DbRecordFactory<TDbRecordSet, TDbRecord> factory, int[] Columns, string FreeSQL, string OrderBy, int PageSize, DbParam[] Parameters)
			: this(factory, Columns, DbJoinTypeEnum.Default, factory.SchemaTableName, FreeSQL, OrderBy, PageSize, Parameters)
		{
		}
		#endregion

		#region " Convert to TransportData "
		public DataTable ToDataTable()
		{
			return ToDataTable(null);
		}
		public DataTable ToDataTable(string tableName)
		{
			// Returns null until a page has been loaded through the indexer.
			if (currentPage == null) return null;
			DataTable ret = ToRecordset().ToDataTable();
			if (tableName != null) ret.TableName = tableName;
			return ret;
		}
		public TDbRecordSet ToRecordset()
		{
			if (currentPage == null) return default(TDbRecordSet);
			// The cast holds because the indexer only ever stores RecordPage instances.
			RecordPage<TDbRecordSet, TDbRecord> recordPage = (RecordPage<TDbRecordSet, TDbRecord>)currentPage;
			return recordPage.RecordSet;
		}
		#endregion

		#region " Dispose "
		public void Dispose()
		{
		}
		#endregion

		/// <summary>
		/// Forces the next indexer call to reload from the database, even for the same page number.
		/// </summary>
		private void ResetPageIndex()
		{
			currentPageIndex = Int32.MinValue;
		}

		#region " IPager interface implementation "
		public int PageSize
		{
			get
			{
				return pageSize;
			}
		}

		/// <summary>
		/// Rounds up; for example 25 records with page size 10 give 2 + 1 = 3 pages. A page size of
		/// zero throws here.
		/// </summary>
		public int PageCount
		{
			get
			{
				int count = this.Count;
				return (count/this.PageSize) + ((count%this.PageSize) > 0 ? 1 : 0);
			}
		}

	    /// <summary>
	    /// The count is cached after the first query and is not refreshed if the data later
	    /// changes.
	    /// </summary>
	    public int Count
		{
			get
			{
				if (recordCount == Int32.MinValue)
					recordCount = this.GetCountFromFactory();
				return recordCount;
			}
		}

		/// <summary>
		/// Gets the count from factory.
		/// </summary>
		/// <returns></returns>
		protected virtual int GetCountFromFactory()
		{
			return recordFactory.GetCount(tableJoin, dbJoinType, freeSql, pageSize, parameters);
		}

		public int PageIndex
		{
			get
			{
				return currentPageIndex;
			}
		}

		/// <summary>
		/// A page is only fetched when the number differs from the cached one; asking for the same
		/// page again returns the cached object.
		/// </summary>
		public IPage<TDbRecord> this[int PageNumber]
		{
			get
			{
				if (currentPageIndex != PageNumber)
				{
					// The range check reads PageCount, which runs the count query on first use.
					if ((PageNumber >= this.PageCount) || (PageNumber < 0))
						throw new IndexOutOfRangeException(String.Format("PageNumber {0} doesn't exist", PageNumber));

					//ok load the recordset
					TDbRecordSet recordSet = this.GetRecordsetFromFactory(PageNumber);

					//ok, store the data
					currentPage = new RecordPage<TDbRecordSet, TDbRecord>(recordSet, PageNumber);
					currentPageIndex = PageNumber;
				}
				return currentPage;
			}
		}

		/// <summary>
		/// Gets the recordset from factory.
		/// </summary>
		/// <param name="pageNumber">The page number.</param>
		/// <returns></returns>
		protected virtual TDbRecordSet GetRecordsetFromFactory(int pageNumber)
		{
			return recordFactory.LoadRecordset(pageNumber, pageSize, columns, dbJoinType, tableJoin, freeSql, orderBy, parameters);
		}

		/// <summary>
		/// Composite keys are passed as values joined by '@', one for each identity column, in
		/// column order.
		/// </summary>
		public PagePosition GetPagePosition(string UniqueID)
		{
			//does it contain the '@' character, if it does, split into string array
			string[] id = UniqueID.Split('@');

			//validate that the id's are equal
			if (recordFactory.GetIdentityColumns().Length != id.Length)
				throw new Exception("UniqueID måste innehålla värden för alla de kolumner som ingår i nyckelbegreppet och enbart dessa");

			//do the base procedure
			return this.GetPagePositionFromKey(id);
		}

		public PagePosition GetPagePosition(TDbRecord ObjectToFind)
		{
			int[] cols = recordFactory.GetIdentityColumns();
			Object[] id = new Object[cols.Length];
			int cntr = 0;
			for (; cntr < cols.Length; cntr++)
				id[cntr] = ObjectToFind[cols[cntr]];
			return this.GetPagePositionFromKey(id);
		}

		/// <summary>
		/// Turns a zero-based row number into page and offset; for example row 23 with page size 10
		/// gives page 2, position 3.
		/// </summary>
		private PagePosition GetPagePositionFromKey(Object[] key)
		{
			PagePosition ret = new PagePosition();
			int index = this.GetRowNumberFromFactory(key);
			// The cached page is invalidated so that the next access reloads it.
			this.ResetPageIndex();
			ret.PageNumber = index/pageSize;
			ret.PageIndex = index%pageSize;
			return ret;
		}

		/// <summary>
		/// Gets the index of the row.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns></returns>
		protected virtual int GetRowNumberFromFactory(Object[] key)
		{
			return recordFactory.GetRowIndex(freeSql, dbJoinType, tableJoin, orderBy, pageSize, key, parameters);
		}

		#endregion

		#region [---------- IEnumerator<IPage<T>> Members ----------]

		public IEnumerator<IPage<TDbRecord>> GetEnumerator()
		{
			return new SQLPagerEnumerator(this);
		}

		#endregion

		#region [---------- IEnumerable Members ----------]

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new SQLPagerEnumerator(this);
		}

		#endregion

		#region " SQLPagerEnumerator "
		/// <summary>
		/// Walks the pages from 0 to PageCount - 1; Current loads a page through the pager's
		/// indexer, so only one page is kept at a time.
		/// </summary>
		class SQLPagerEnumerator : IEnumerator<IPage<TDbRecord>>
		{
			private int position;
			private IPager<TDbRecord> pager;

			public SQLPagerEnumerator(IPager<TDbRecord> Pager)
			{
				position = -1;
				pager = Pager;
			}

			#region [---------- IEnumerator<IPage<TDbRecord>> Members ----------]

			public IPage<TDbRecord> Current
			{
				get { return pager[position]; }
			}

			#endregion

			#region [---------- IDisposable Members ----------]

			public void Dispose()
			{
			}

			#endregion

			#region [---------- IEnumerator Members ----------]

			object IEnumerator.Current
			{
				get { return pager[position]; }
			}

			public Boolean MoveNext()
			{
				bool retVal = false;
				// PageCount is read again on each step, which uses the count cached by the pager.
				if (position < (pager.PageCount - 1))
				{
					retVal = true;
					position++;
				}
				return retVal;
			}

			public void Reset()
			{
				position = -1;
			}

			#endregion
		}
		#endregion

	}

	/// <summary>
	/// RecordPage
	/// </summary>
	public class RecordPage<TDbRecordSet,TDbRecord> : BasePage<TDbRecord> where TDbRecordSet : DbRecordset<TDbRecord> where TDbRecord : DbRecord
	{
        private TDbRecordSet records;
        private int pageNumber;

        /// <summary>
        /// Wraps one loaded recordset as a page together with its zero-based page number.
        /// </summary>
        public RecordPage(TDbRecordSet RecordSet, int PageNumber)
        {
            records = RecordSet;
            pageNumber = PageNumber;
        }

        public override TDbRecord this[int index]
        {
            get { return records[index]; }
        }

        /// <summary>
        /// Returns the index of the first record that matches, or -1 if none does.
        /// </summary>
        public override int IndexOf(ComparePredicate<TDbRecord> suspect)
        {
            for (int i = 0; i < records.Count; i++)
            {
                if (suspect(records[i])) return i;
            }
            return -1;
        }

        public TDbRecordSet RecordSet
        {
            get
            {
                return records;
            }
        }

        /// <summary>
        /// Gets the page number of the data provided by the page.
        /// </summary>
        /// <value>The page number.</value>
        public override int PageNumber
        {
            get
            {
                return pageNumber;
            }
        }

        public override int Count
        {
            get
            {
                return records.Count;
            }
        }

        #region BasePage<TDbRecord> Members

        protected override EntityToTransportConverter<TDbRecord> CreateTransportConverter()
        {
            return new EntityToTransportConverter<TDbRecord>(new PageToExtractableCollectionAdapter<TDbRecord>(this));
        }

        #endregion
	}
}
