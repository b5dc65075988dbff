/*
 * Exposes a MongoDB cursor source as IAsyncEnumerable; each enumeration gets its own enumerator,
 * which opens a fresh cursor on its first MoveNextAsync.
 */
using MongoDB.Driver;

namespace xDataService.Mongo
{
    public class XAsyncEnumerableAdapter<T> : IAsyncEnumerable<T>
    {
        private readonly IAsyncCursorSource<T> asyncCursorSource;

        public XAsyncEnumerableAdapter(IAsyncCursorSource<T> asyncCursorSource)
        {
            this.asyncCursorSource = asyncCursorSource;
        }

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken)
            => new XAsyncEnumeratorAdapter<T>(this.asyncCursorSource, cancellationToken);
    }
}
