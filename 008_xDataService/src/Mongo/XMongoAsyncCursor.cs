using System.Collections;
using MongoDB.Driver;

namespace xDataService.Mongo
{
    /// <summary>
    /// Wraps an in-memory sequence as an IAsyncCursor. MoveNext advances a private enumerator once
    /// per element, and Current is a batch holding that element.
    /// </summary>
    public class XMongoAsyncCursor<T> : IAsyncCursor<T>
    {
        public IEnumerable<T> Current => new[] { CurrentEnumerator.Current };
        
        private IEnumerator<T> CurrentEnumerator { get; }
    
        public XMongoAsyncCursor(IEnumerable<T> source)
        {
            CurrentEnumerator = source.GetEnumerator();
        }

        public void Dispose()
        {
            CurrentEnumerator.Dispose();
        }

        public bool MoveNext(CancellationToken cancellationToken = new())
        {
            return CurrentEnumerator.MoveNext();
        }

        public Task<bool> MoveNextAsync(CancellationToken cancellationToken = new())
        {
            // The token only keeps the work from starting if it is already cancelled.
            return Task.Run(() => CurrentEnumerator.MoveNext(), cancellationToken);
        }
    }
}
