/*
 * Walks a MongoDB cursor one batch at a time while handing single items to await foreach. The
 * cursor is opened lazily, using the token given at creation.
 */
using MongoDB.Driver;

namespace xDataService.Mongo
{
    public class XAsyncEnumeratorAdapter<T> : IAsyncEnumerator<T>
    {
        private readonly IAsyncCursorSource<T> asyncCursorSource;
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// Null until the first MoveNextAsync, and null again after DisposeAsync.
        /// </summary>
        private IAsyncCursor<T> asyncCursor;
        /// <summary>
        /// Enumerator over the current batch; Current reads from it, so Current has a value only
        /// after MoveNextAsync has returned true.
        /// </summary>
        private IEnumerator<T> batchEnumerator;

        public T Current => this.batchEnumerator.Current;

        public XAsyncEnumeratorAdapter(IAsyncCursorSource<T> asyncCursorSource, CancellationToken cancellationToken)
        {
            this.asyncCursorSource = asyncCursorSource;
            this.cancellationToken = cancellationToken;
        }

        public async ValueTask<bool> MoveNextAsync()
        {
            if(this.asyncCursor is null)
            {
                this.asyncCursor = await this.asyncCursorSource.ToCursorAsync(this.cancellationToken);
            }

            // Items left in the current batch are served before the cursor is asked for another
            // batch.
            if(this.batchEnumerator != null && this.batchEnumerator.MoveNext())
            {
                return true;
            }

            // An empty batch is passed over, so the batches after it are still read.
            while(this.asyncCursor != null && await this.asyncCursor.MoveNextAsync(this.cancellationToken))
            {
                this.batchEnumerator?.Dispose();
                this.batchEnumerator = this.asyncCursor.Current.GetEnumerator();
                if(this.batchEnumerator.MoveNext())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Releases the cursor and clears the field.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
            this.asyncCursor?.Dispose();
            this.asyncCursor = null;
        }
    }
}
