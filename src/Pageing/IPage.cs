namespace Cydemex.TalroZa.Common.Pageing
{
    /// <summary>
    /// True for the item that is looked for.
    /// </summary>
    public delegate bool ComparePredicate<T>(T suspect);

    /// <summary>
    /// One page of items, numbered from 0.
    /// </summary>
    public interface IPage<T>
    {
        T this[int index] { get; }
        int IndexOf(ComparePredicate<T> suspect);
        int PageNumber { get; }
        int Count { get; }
    }

    /// <summary>
    /// Where an item stands: its page and its index on that page.
    /// </summary>
    public class PagePosition
    {
        public int PageNumber;
        public int PageIndex;
    }
}
