using System.Collections.Generic;

namespace Cydemex.TalroZa.Common.Pageing
{
    /// <summary>
    /// Pages over a set of items; enumerating it visits every page once.
    /// </summary>
    public interface IPager<T> : IEnumerable<IPage<T>>
    {
        int Count { get; }
        int PageCount { get; }
        IPage<T> this[int PageNumber] { get; }
    }
}
