/*
 * A paged source: a total count plus a slice fetched by index.
 */
using System.Collections.Generic;

namespace Garrezo.Log
{
    public interface IItemsProvider<T>
    {
        int FetchCount();
        IList<T> FetchRange(int startIndex, int count);
    }
}
