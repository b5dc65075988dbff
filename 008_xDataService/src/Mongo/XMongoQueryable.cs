/*
 * Lets any LINQ source be passed where the MongoDB driver expects IMongoQueryable; the collection
 * is reached only for driver-specific members.
 */
using System.Collections;
using System.Linq.Expressions;

using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

using xModels.Base;

namespace xDataService.Mongo
{
    /// <summary>
    /// Presents a LINQ queryable as IMongoQueryable. Enumeration, Provider and Expression all come
    /// from Items; the collection serves only GetExecutionModel, LoggedStages and the
    /// IMongoQueryable Provider.
    /// </summary>
    public class XMongoQueryable<TEntity, TKey> : IMongoQueryable<TEntity>
            where TEntity : XBaseEntity<TKey>
    {
        private readonly IMongoCollection<TEntity> collection;

        public Type ElementType { get; }

        public IQueryable<TEntity> Items { get; }

        public Expression Expression { get; }

        public IQueryProvider Provider { get; }

        /// <summary>
        /// Provider, Expression and ElementType are copied from items once, so LINQ operators
        /// applied to this object compose onto the items query, not onto the collection.
        /// </summary>
        public XMongoQueryable(IQueryable<TEntity> items, IMongoCollection<TEntity> collection)
        {
            this.Items = items;
            this.collection = collection;
            this.Provider = items.Provider;
            this.Expression = items.Expression;
            this.ElementType = items.ElementType;
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        /// <summary>
        /// Built from a new collection queryable, so it describes an unfiltered query over the
        /// whole collection, not the expression held in Items.
        /// </summary>
        public QueryableExecutionModel GetExecutionModel()
        {
            return this.collection.AsQueryable().GetExecutionModel();
        }

        public BsonDocument[] LoggedStages => this.collection.AsQueryable().LoggedStages;

        IMongoQueryProvider IMongoQueryable.Provider => ((IMongoQueryable)this.collection.AsQueryable()).Provider;

        /// <summary>
        /// Each call enumerates Items anew, so the query behind Items runs once per cursor; the
        /// returned cursor yields one element per batch.
        /// </summary>
        public IAsyncCursor<TEntity> ToCursor(CancellationToken cancellationToken = default)
        {
            return new XMongoAsyncCursor<TEntity>(Items);
        }

        /// <summary>
        /// Returns the same kind of cursor as ToCursor, created on a thread-pool task.
        /// </summary>
        public Task<IAsyncCursor<TEntity>> ToCursorAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Run(() => (IAsyncCursor<TEntity>)new XMongoAsyncCursor<TEntity>(Items));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
