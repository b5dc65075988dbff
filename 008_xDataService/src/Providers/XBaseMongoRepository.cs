/*
 * Implements a generic repository over one MongoDB collection for entities derived from
 * XBaseEntity, keyed by TKey. Write methods never call the server directly. Each one queues an
 * insert, replace or delete model in bulkCollection, and SaveChangesAsync sends the whole queue in
 * one bulk write. With saveChanges false a write stays queued until a later SaveChangesAsync, and
 * the method returns default because nothing was counted as saved. Reads build a driver LINQ query
 * through AsQueryable, usually with a filter that hides documents flagged Deleted.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

using Microsoft.EntityFrameworkCore.Query;

using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

using xCommons.Extensions;
using xModels.Base;
using xModels.Dtos;
using xDataService.Models;
using xDataService.Extensions;
using xDataService.Interfaces;
using xDataService.Configuration;

namespace xDataService.Providers
{
    /// <summary>
    /// Subclasses pick the collection through the protected constructor. Every filter here relies
    /// on T exposing Id and Deleted through XBaseEntity.
    /// </summary>
    public abstract class XBaseMongoRepository<T, TKey> : IXBaseRepository<T, TKey>
        where T : XBaseEntity<TKey>
    {
        private readonly string collectionName;
        /// <summary>
        /// May be null, in which case HandleKeyAsync leaves the item's Id as supplied.
        /// </summary>
        private readonly IXKeyGenerator<T, TKey> keyGenerator;
        /// <summary>
        /// May be null; every event raise in this class is guarded by an IsNull check on it.
        /// </summary>
        private readonly IXBaseRepositoryEvents<T> baseRepositoryEvents;

        public readonly XDataBaseConfiguration dbConfiguration;
        public readonly XDataServiceConfiguration configuration;

        /// <summary>
        /// Shared queue of pending writes with no locking. A SaveChangesAsync from any method
        /// flushes everything queued so far, including writes queued earlier with saveChanges
        /// false.
        /// </summary>
        public List<WriteModel<T>> bulkCollection;
        public readonly IMongoCollection<T> collection;

        protected XBaseMongoRepository(XDataBaseConfiguration dbConfiguration, XDataServiceConfiguration configuration,
            string collectionName = null, IXKeyGenerator<T, TKey> keyGenerator = null, IXBaseRepositoryEvents<T> baseRepositoryEvents = null)
        {
            this.keyGenerator = keyGenerator;
            this.configuration = configuration;
            // A null or empty name falls back to the entity type name, so a T named Order maps to
            // the collection Order.
            this.collectionName = (collectionName.IsNullOrEmpty() ? typeof(T).Name : collectionName);
            this.dbConfiguration = dbConfiguration;
            this.baseRepositoryEvents = baseRepositoryEvents;

            // Each repository instance builds its own MongoClient from the configured URI and
            // database name.
            var dbClient = new MongoClient(dbConfiguration.GetMongoDbURI());
            var database = dbClient.GetDatabase(dbConfiguration.GetMongoDbDatabase());

            bulkCollection = new List<WriteModel<T>>();
            collection = database.GetCollection<T>(this.collectionName);
        }

        public async Task<T> AddAsync(T item, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // The key is filled before queuing, so the inserted document and the returned item
            // carry the same Id.
            item = await HandleKeyAsync(item, cancellationToken);

            bulkCollection.Add(new InsertOneModel<T>(item));

            var saved = false;

            if (saveChanges)
            {
                var savedCount = await SaveChangesAsync(cancellationToken);
                saved = (savedCount > 0);
            }

            // The event fires only after a save that counted at least one change; an add that is
            // only queued raises nothing.
            if(saved && !baseRepositoryEvents.IsNull())
                baseRepositoryEvents.AddEvent(new XBaseEventModel<T>(item));

            // Callers get default both when saveChanges is false and when the bulk write reported
            // zero changes.
            return (!saved ? default : item);
        }
        public async Task<T> AddOrUpdateAsync(T item, bool saveChanges = true, CancellationToken cancellationToken = default)
        {

            // Existence is checked with soft-deleted records included, so a soft-deleted record
            // with the same key is replaced rather than inserted a second time.
            var exists = await IsExistsAsync(GetKey(item), false, cancellationToken);

            var isNew = !exists;

            if (isNew)
            {
                // Only new items get a generated key; an existing record is replaced under the Id
                // it was matched on.
                item = await HandleKeyAsync(item, cancellationToken);

                bulkCollection.Add(new InsertOneModel<T>(item));
            }
            else
            {
                var filter = Builders<T>.Filter.Eq(i => i.Id, item.Id);
                // With upsert on, the replace still inserts if the record vanished between the
                // existence check and the bulk write.
                bulkCollection.Add(new ReplaceOneModel<T>(filter, item) { IsUpsert = true });
            }

            var saved = false;

            if (saveChanges)
            {
                var savedCount = await SaveChangesAsync(cancellationToken);
                saved = (savedCount > 0);
            }


            if (saved && !baseRepositoryEvents.IsNull())
            {
                // The event kind follows the branch taken above: an insert raises AddEvent and a
                // replace raises UpdateEvent.
                if(isNew) 
                    baseRepositoryEvents.AddEvent(new XBaseEventModel<T>(item));
                else
                    baseRepositoryEvents.UpdateEvent(new XBaseEventModel<T>(item));
            }


            return (!saved ? default : item);
        }


        public async Task AddRangeAsync(IEnumerable<T> items, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // Null or empty input returns at once, without queuing anything or raising any event.
            var isValid = (!items.IsNull() && items.HasChild());

            if (!isValid) return;

            // Each item goes through AddAsync. With saveChanges true, every item triggers its own
            // bulk write and its own AddEvent; with false, all inserts build up in the queue.
            foreach (var item in items)
                await AddAsync(item, saveChanges, cancellationToken);

            // This many-event is raised whenever the input was non-empty, whether or not anything
            // was saved, and its payload is null.
            if (isValid && !baseRepositoryEvents.IsNull())
                baseRepositoryEvents.AddManyEvent(new XBaseEventModel<IEnumerable<T>>(null));
        }


        public async Task<T> UpdateAsync(TKey id, T item, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // The replacement keeps the stored _id, which the server refuses to alter.
            item.Id = id;
            var filter = Builders<T>.Filter.Eq(i => i.Id, id);
            // Without upsert, an id that matches no document gives a bulk result with zero counts,
            // so the method returns default.
            bulkCollection.Add(new ReplaceOneModel<T>(filter, item) { IsUpsert = false });

            var saved = false;

            if (saveChanges)
            {
                var savedCount = await SaveChangesAsync(cancellationToken);
                saved = (savedCount > 0);
            }


            if (saved && !baseRepositoryEvents.IsNull())
            {
                baseRepositoryEvents.UpdateEvent(new XBaseEventModel<T>(item));
            }

            return (!saved ? default : item);
        }
        public async Task<bool> UpdateRangeAsync(IEnumerable<T> items, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var result = false;

            var isValid = (!items.IsNull() && items.HasChild());

            if (!isValid) return result;

            foreach (var item in items)
            {
                // Each item is updated under its own Id. result turns true as soon as any one
                // update returns a non-default item, so true does not mean every item was updated.
                // With saveChanges false every update returns default and result stays false.
                var updated = await UpdateAsync(item.Id, item, saveChanges, cancellationToken);
                if (!updated.IsNullOrDefault() && !result)
                    result = true;
            }
            
            return result;
        }


        public async Task<T> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // ignoreSoftDeleteds is passed as true, so an already soft-deleted record is not
            // found. In that case the method returns default without queuing anything.
            var item = await GetAsync(id, true, null, cancellationToken);

            if (item.IsNull()) return default;

            var filter = Builders<T>.Filter.Eq(i => i.Id, id);
            // A soft delete needs both the caller's flag and EnableSoftDelete in configuration;
            // otherwise the document is physically deleted.
            if (softDelete && configuration.EnableSoftDelete)
            {
                item.Deleted = true;
                // The document just read from the database, now flagged Deleted, replaces the
                // stored one.
                bulkCollection.Add(new ReplaceOneModel<T>(filter, item) { IsUpsert = true });
            }
            else
            {
                bulkCollection.Add(new DeleteOneModel<T>(filter));
            }

            var removed = false;

            if (saveChanges)
            {
                var removedCount = await SaveChangesAsync(cancellationToken);
                removed = (removedCount > 0);
            }


            if (removed && !baseRepositoryEvents.IsNull())
                baseRepositoryEvents.RemoveEvent(new XBaseEventModel<T>(item));

            return (!removed ? default : item);
        }
        public async Task<T> RemoveAsync(T item, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // Only the Id of the given item is used. The record is reloaded from the database, so
            // in-memory edits to item are not written.
            var result = await RemoveAsync(item.Id, softDelete, saveChanges, cancellationToken);
            return result;
        }
        public async Task RemoveRangeAsync(IEnumerable<T> items, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // Unlike the single-item overload, items are not reloaded or checked for existence.
            // The given instances, with any in-memory edits, are what the soft-delete replacement
            // writes.
            foreach (var item in items)
            {
                var filter = Builders<T>.Filter.Eq(i => i.Id, item.Id);
                if (softDelete && configuration.EnableSoftDelete)
                {
                    item.Deleted = true;
                    bulkCollection.Add(new ReplaceOneModel<T>(filter, item) { IsUpsert = true });
                }
                else
                {
                    bulkCollection.Add(new DeleteOneModel<T>(filter));
                }
            }

            var removed = false;

            if (saveChanges)
            {
                var removedCount = await SaveChangesAsync(cancellationToken);
                removed = (removedCount > 0);
            }


            // Raised once for the whole batch with a null payload, and only when the bulk write
            // counted at least one change.
            if (removed && !baseRepositoryEvents.IsNull())
                baseRepositoryEvents.RemoveManyEvent(new XBaseEventModel<IEnumerable<T>>(null));
        }


        public async Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds)
                predicate = x => !x.Deleted;

            // The count runs on the server. The cast holds because no builders are passed, so
            // AsQueryable returns the driver queryable.
            var count = await ((IMongoQueryable<T>)AsQueryable(predicate: predicate)).CountAsync(cancellationToken);
            return count;
        }
        public async Task<int> PagesCountAsync(int pageSize, int? totalItems = default, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            // A supplied totalItems skips the count query entirely.
            var count = (totalItems.HasValue ? totalItems.Value : await CountAsync(ignoreSoftDeleteds, cancellationToken));
            // Integer division rounded up by the remainder check below. For example, 25 items with
            // pageSize 10 gives 2, the remainder 5 adds one, so 3. pageSize must be non-zero, or
            // the division throws.
            var pagesCount = (count / pageSize);

            if ((count % pageSize) > 0) pagesCount++;
            return pagesCount;
        }


        /// <summary>
        /// Builds the query in a fixed order: predicate filter, then include builder, then order
        /// builder. Ordering therefore applies to the already filtered sequence.
        /// </summary>
        public IQueryable<T> AsQueryable(bool asNoTracking = true,
            Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null)
        {
            IMongoQueryable<T> result = collection.AsQueryable();

            if (!predicate.IsNull())
                result = result.Where(predicate);

            // The builder's output is cast back to IMongoQueryable, so a builder returning any
            // other IQueryable throws InvalidCastException here.
            if (!includeBuilder.IsNull())
                result = (IMongoQueryable<T>)includeBuilder.Invoke(result);

            if (!orderBuilder.IsNull())
                result = (IMongoQueryable<T>)orderBuilder.Invoke(result);

            return result;
        }

        public async Task<T> GetAsync(TKey id, bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds)
                predicate = x => !x.Deleted;

            var query = (IMongoQueryable<T>)AsQueryable(predicate: predicate, includeBuilder: includeBuilder);
            // The Id match is combined with the soft-delete filter. FirstOrDefaultAsync yields
            // default when no document matches.
            var result = await query.Where(x => x.Id.Equals(id)).FirstOrDefaultAsync(cancellationToken);

            return result;
        }

        public async Task<IEnumerable<T>> GetAllAsync(bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds)
                predicate = x => !x.Deleted;

            // All matching documents are loaded into a list in one call.
            var result = await ((IMongoQueryable<T>)AsQueryable(predicate:predicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder)).ToListAsync(cancellationToken);
            return result;
        }
        public IAsyncEnumerable<T> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null)
        {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds)
                predicate = x => !x.Deleted;

            // The query is handed to XMongoDbExtensions.ToAsyncEnumerable instead of being
            // materialized here.
            var result = XMongoDbExtensions.ToAsyncEnumerable((IMongoQueryable<T>)AsQueryable(predicate: predicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder));
            return result;
        }

        public async Task<T> FindOneAsync(Expression<Func<T, bool>> predicate,
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<T, bool>> notDeletedPredicate = null;
            if (ignoreSoftDeleteds)
                notDeletedPredicate = x => !x.Deleted;

            // The caller's predicate is appended after the soft-delete filter and the builders, so
            // both conditions must hold.
            var result = await ((IMongoQueryable<T>)AsQueryable(predicate:notDeletedPredicate, includeBuilder: includeBuilder)).Where(predicate).FirstOrDefaultAsync(cancellationToken);
            return result;
        }

        public async Task<IEnumerable<T>> FindManyAsync(Expression<Func<T, bool>> predicate,
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<T, bool>> notDeletedPredicate = null;
            if (ignoreSoftDeleteds)
                notDeletedPredicate = x => !x.Deleted;

            // Same combination as FindOneAsync, but every match is materialized into a list.
            var result = await ((IMongoQueryable<T>)AsQueryable(predicate:notDeletedPredicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder)).Where(predicate).ToListAsync(cancellationToken);
            return result;
        }

        public async Task<XQueryResult<T>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true,
            Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            // Filtering, sorting and paging all run in memory over the records loaded here.
            query = query.NormalizeQuery(configuration);

            // A null predicate becomes x => true, so every record, minus soft-deleted ones when
            // requested, is loaded before the query options apply.
            var items = await FindManyAsync(predicate ?? (x => true), ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);

            // The total is taken before the text filter; the filtered count below is taken after
            // it.
            var totalItemsCount = items.Count();

            if (!query.Filter.IsNullOrEmpty()) 
                items = items.ApplyFilter(query.Filter);

            var filteredItemsCount = items.Count();

            // Page counts are computed separately for the unfiltered and the filtered totals.
            var totalPagesCount = query.CountPages(totalItemsCount);
            var filteredPagesCount = query.CountPages(filteredItemsCount);


            // Sorting and paging are skipped when nothing matched, leaving an empty item list.
            if (totalItemsCount > 0 && filteredItemsCount > 0)
            {
                // Each step materializes with ToList first, so sorting and paging run on in-memory
                // lists.
                items = items.ToList().ApplySorting(query.SortBy, query.IsAscending);
                items = items.ToList().ApplyPaging(query.Page, query.PageSize);
            }

            var result = new XQueryResult<T>()
            {
                Page = query.Page,
                Items = items.ToList(),
                PageSize = query.PageSize,
                TotalPages = totalPagesCount,
                TotalItems = totalItemsCount,
                TotalFilteredPages = filteredPagesCount,
                TotalFilteredItems = filteredItemsCount
            };

            return result;

        }


        public async Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds)
                predicate = x => !x.Deleted;

            // AnyAsync stops at the first match and loads no document.
            var result = await ((IMongoQueryable<T>)AsQueryable(predicate: predicate)).Where(x => x.Id.Equals(id)).AnyAsync(cancellationToken);
            return result;
        }



        /// <summary>
        /// Runs every queued write in one bulk call and returns the affected count. On any
        /// exception it logs, empties the queue, so the failed writes are not sent again on the
        /// next call, and rethrows. With nothing queued the driver rejects the empty request,
        /// which ends in -1.
        /// </summary>
        public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await collection.BulkWriteAsync(bulkCollection, null, cancellationToken);

                // Matched replacements count even when identical to the stored document, and
                // upserted inserts are reported in Upserts.
                var changes = ((int)result.MatchedCount + result.Upserts.Count + (int)result.InsertedCount + (int)result.DeletedCount);
                // The queue is cleared only after a successful write. The catch below covers the
                // failure path.
                bulkCollection.Clear();
                return changes;

            }
            catch (Exception ex)
            {
                Console.WriteLine($"XMongo Repository Exception: {ex.Message} ...");
                // With an empty queue there is nothing to discard, so the exception is swallowed
                // and -1 is returned. Callers that test for a count above zero treat this as not
                // saved.
                if (!bulkCollection.HasChild())
                    return -1;

                bulkCollection.Clear();
                throw;
            }
        }




        /// <summary>
        /// Reads the key by reflection from a property named "Id". A missing property or an empty
        /// value gives default(TKey). Guid and string keys are returned directly, and other types
        /// are parsed from the string form.
        /// </summary>
        public TKey GetKey(T item)
        {
            // Reflection runs on the runtime type, so an Id property declared on a subclass is
            // found as well.
            var props = item.GetType().GetProperties();
            var idProp = props.FirstOrDefault(p => p.Name == "Id");
            var propValue = string.Empty;

            if (idProp.IsNull())
                propValue = string.Empty;
            else
                propValue = idProp.GetValue(item)?.ToString();

            if (propValue.IsNullOrEmpty()) return default;

            // The condition groups as a Guid key with Guid-shaped text, or any string key. In both
            // cases item.Id is returned unchanged.
            if ((propValue.IsGuid() && typeof(TKey) == typeof(Guid)) || typeof(TKey) == typeof(string))
                return item.Id;

            // Any other key type, such as an integer, is rebuilt from its text form by
            // FromJSON<TKey>.
            return propValue.FromJSON<TKey>();
        }

        public void SetKey(ref T item, TKey id)
        {
            var props = item.GetType().GetProperties();
            var idProp = props.FirstOrDefault(p => p.Name == "Id");

            // An item without an Id property is left untouched.
            if (idProp.IsNull()) return;

            // Nullable property types are unwrapped, so Convert.ChangeType targets the underlying
            // type; a Guid? property, for example, receives a Guid.
            var type = Nullable.GetUnderlyingType(idProp.PropertyType) ?? idProp.PropertyType;
            var safeValue = (id == null) ? null : Convert.ChangeType(id, type);

            idProp.SetValue(item, safeValue, null);
        }

        public async Task<T> HandleKeyAsync(T item, CancellationToken cancellationToken = default)
        {
            var keyType = typeof(TKey);
            // Keys are generated only for Guid or string keys, only when a generator is set, and
            // only when it reports the current Id as empty. Other key types keep whatever Id the
            // item already has.
            if ((keyType == typeof(Guid) || keyType == typeof(string)) && !keyGenerator.IsNull() && keyGenerator.IsEmpty(item.Id))
            {
                // The generator receives this repository itself along with the request.
                var newKey = await keyGenerator.GenerateKey(this);
                SetKey(ref item, newKey);
            }

            return item;
        }


        /// <summary>
        /// No-op, because the MongoDB driver keeps no tracked entities to detach.
        /// </summary>
        public void Detach(T item)
        {
        }
        public void Detach(IEnumerable<T> items)
        {
        }
        public void Detach(XQueryResult<T> query)
        {
        }


        public void Dispose()
        {
        }




        /// <summary>
        /// Passes the values of every public property, in reflection order, to ToJSON. Property
        /// names are not part of the sequence.
        /// </summary>
        public string GetPropValues(T item)
        {
            var values = (item.GetType().GetProperties().Select(p => p.GetValue(item)));
            return values.ToJSON();
        }
    }
}
