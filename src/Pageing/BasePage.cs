namespace Cydemex.TalroZa.Common.Pageing
{
    /// <summary>
    /// Base of the pages; each page says how its items are handed on as transport data.
    /// </summary>
    public abstract class BasePage<T> : IPage<T>
    {
        public abstract T this[int index] { get; }
        public abstract int IndexOf(ComparePredicate<T> suspect);
        public abstract int PageNumber { get; }
        public abstract int Count { get; }

        protected abstract EntityToTransportConverter<T> CreateTransportConverter();
    }

    /// <summary>
    /// The items of a page, for a converter to extract.
    /// </summary>
    public class PageToExtractableCollectionAdapter<T>
    {
        private IPage<T> page;

        public PageToExtractableCollectionAdapter(IPage<T> Page)
        {
            page = Page;
        }
    }

    /// <summary>
    /// Turns the entities of a collection into transport data.
    /// </summary>
    public class EntityToTransportConverter<T>
    {
        private PageToExtractableCollectionAdapter<T> collection;

        public EntityToTransportConverter(PageToExtractableCollectionAdapter<T> Collection)
        {
            collection = Collection;
        }
    }
}
