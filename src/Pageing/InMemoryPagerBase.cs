/*
 * Splits items read through an adaptor into fixed-size pages numbered from 0. The pager works out
 * the page count and builds a new MemoryPage for each indexer call and for each step of
 * enumeration. A page copies no items. It keeps the adaptor, its first index and its length, and
 * reads every item through the adaptor when it is asked for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Common.Pageing
{
    /// <summary>
    /// Pages over items already in memory, read through an adaptor.
    /// </summary>
    public abstract class InMemoryPagerBase<T> : IPager<T>
    {
        /// <summary>
        /// What the pager reads of the items: their count and each item by index.
        /// </summary>
        public interface IMemoryPageableAdaptor<T1>
        {
            int Count { get; }
            T1 this[int index] { get; }
        }

        /// <summary>
        /// A slice of the adaptor's items.
        /// </summary>
        private class MemoryPage : BasePage<T>
        {
            private IMemoryPageableAdaptor<T> adaptor;
            private int pageNumber, first, count;

            public MemoryPage(IMemoryPageableAdaptor<T> Adaptor, int PageNumber, int PageSize)
            {
                adaptor = Adaptor;
                pageNumber = PageNumber;
                first = PageNumber * PageSize;
                // The length is fixed when the page is built. For example, with 5 items and page
                // size 2, page 2 starts at 4 and holds Math.Min(2, 1) = 1 item.
                count = Math.Min(PageSize, Adaptor.Count - first);
            }

            public override T this[int index]
            {
                get
                {
                    // The index is relative to the page, so valid values run from 0 to count - 1.
                    if ((index < 0) || (index >= count))
                        throw new IndexOutOfRangeException(String.Format("Index {0} doesn't exist", index));
                    return adaptor[first + index];
                }
            }

            public override int IndexOf(ComparePredicate<T> suspect)
            {
                for (int i = 0; i < count; i++)
                {
                    // Gives the page-relative index of the first match, or -1 when no item
                    // matches.
                    if (suspect(this[i])) return i;
                }
                return -1;
            }

            public override int PageNumber
            {
                get { return pageNumber; }
            }

            public override int Count
            {
                get { return count; }
            }

            protected override EntityToTransportConverter<T> CreateTransportConverter()
            {
                return new EntityToTransportConverter<T>(new PageToExtractableCollectionAdapter<T>(this));
            }
        }

        private IMemoryPageableAdaptor<T> adaptor;
        private int pageSize;

        protected InMemoryPagerBase(IMemoryPageableAdaptor<T> Adaptor, int PageSize)
        {
            adaptor = Adaptor;
            pageSize = PageSize;
        }

        public int Count
        {
            get { return adaptor.Count; }
        }

        /// <summary>
        /// Rounds up, so a short last page counts.
        /// </summary>
        public int PageCount
        {
            // For example, 5 items with page size 2 give 2 + 1 = 3 pages, and 4 items give 2. A
            // page size of 0 makes this throw DivideByZeroException.
            get { return (Count / pageSize) + ((Count % pageSize) > 0 ? 1 : 0); }
        }

        public IPage<T> this[int PageNumber]
        {
            get
            {
                // With no items PageCount is 0, so every page number throws.
                if ((PageNumber >= PageCount) || (PageNumber < 0))
                    throw new IndexOutOfRangeException(String.Format("PageNumber {0} doesn't exist", PageNumber));
                return new MemoryPage(adaptor, PageNumber, pageSize);
            }
        }

        public IEnumerator<IPage<T>> GetEnumerator()
        {
            // PageCount is read again on each step of the loop.
            for (int i = 0; i < PageCount; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
