/*
 * An in-memory implementation of the generic repository contract, kept in a static concurrent
 * dictionary keyed by entity Id. Writes call HandleKeyAsync to fill empty Guid or string keys,
 * store the entity, and then raise add, update or add-many events when an events sink was
 * supplied. Every read goes through AsQueryable, usually with a built "not Deleted" predicate, and
 * matches keys by comparing the ToString forms of GetKey and the requested id. The saveChanges
 * flags are accepted for signature compatibility, and SaveChangesAsync, Detach and Dispose have no
 * work to do because stored changes take effect at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using xCommons.Extensions;
using xDataService.Extensions;
using xDataService.Configuration;
using xDataService.Interfaces;
using xDataService.Models;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Providers
{
    /// <summary>
    /// Abstract, so each entity type gets a concrete subclass; every member works on the shared
    /// static store and not on any per-instance data.
    /// </summary>
    public abstract class XBaseInMemoryRepository<TEntity, TKey> : IXBaseRepository<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        /// <summary>
        /// Static in a generic class, so there is one dictionary per closed TEntity/TKey pair,
        /// shared by every instance and subclass built on that pair, and it lives as long as the
        /// process does.
        /// </summary>
        private static readonly ConcurrentDictionary<TKey, TEntity> store = new ConcurrentDictionary<TKey, TEntity>();

        /// <summary>
        /// Read only by RemoveAsync (EnableSoftDelete) and QueryAsync (query normalization), so a
        /// null configuration fails only when those run.
        /// </summary>
        private readonly XDataServiceConfiguration configuration;
        /// <summary>
        /// Optional; when null, HandleKeyAsync leaves keys as supplied.
        /// </summary>
        private readonly IXKeyGenerator<TEntity, TKey> keyGenerator;
        /// <summary>
        /// Optional; every event call is guarded by an IsNull check, so a null sink turns events
        /// off.
        /// </summary>
        private readonly IXBaseRepositoryEvents<TEntity> baseRepositoryEvents;

        public XBaseInMemoryRepository(XDataServiceConfiguration configuration, IXKeyGenerator<TEntity, TKey> keyGenerator = null, IXBaseRepositoryEvents<TEntity> baseRepositoryEvents = null)
        {
            this.keyGenerator = keyGenerator;
            this.configuration = configuration;
            this.baseRepositoryEvents = baseRepositoryEvents;
        }

        /// <summary>
        /// Adds an entity, or overwrites an existing entry with the same Id, since the indexer
        /// assignment replaces any entry with that key.
        /// </summary>
        public async Task<TEntity> AddAsync(TEntity item, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // Keys are generated before storing, because the store is keyed by item.Id.
            item = await HandleKeyAsync(item, cancellationToken);

            var isSucceed = false;
            try
            {
                // An exception here, for example from a null key, is swallowed; the item is still
                // returned, but no event is raised.
                store[item.Id] = item;
                isSucceed = true;
            }
            catch
            {
                isSucceed = false;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull())
            {
                baseRepositoryEvents.AddEvent(new XBaseEventModel<TEntity>(item));
            }

            return item;
        }

        /// <summary>
        /// Soft-deleted entities count as missing here, so an item whose Id matches a soft-deleted
        /// entry goes down the add path and replaces that entry.
        /// </summary>
        public async Task<TEntity> AddOrUpdateAsync(TEntity item, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var isExists = await IsExistsAsync(item.Id, true, cancellationToken);
            var isSucceed = false;
            if (isExists)
            {
                try
                {
                    // UpdateAsync copies fields onto the stored instance and returns that
                    // instance, so item is reassigned to the stored object.
                    item = await UpdateAsync(item.Id, item, saveChanges, cancellationToken);
                    isSucceed = true;
                }
                catch
                {
                    isSucceed = false;
                }
            }
            else
            {
                try
                {
                    item = await AddAsync(item, saveChanges, cancellationToken);
                    isSucceed = true;
                }
                catch
                {
                    isSucceed = false;
                }
            }

            // The event kind follows the branch that ran: an update event for an existing Id, an
            // add event otherwise.
            if (isSucceed && !baseRepositoryEvents.IsNull())
            {
                if (isExists)
                {
                    baseRepositoryEvents.UpdateEvent(new XBaseEventModel<TEntity>(item));
                }
                else
                {
                    baseRepositoryEvents.AddEvent(new XBaseEventModel<TEntity>(item));
                }
            }
            
            return item;
        }

        /// <summary>
        /// Adds items one at a time, so each AddAsync raises its own add event; then one add-many
        /// event follows for the whole collection.
        /// </summary>
        public async Task AddRangeAsync(IEnumerable<TEntity> items, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            // Null or empty input returns early with no work and no events.
            var isValid = !items.IsNull() && items.HasChild();
            if (!isValid)
            {
                return;
            }

            foreach (var item in items)
            {
                await AddAsync(item, saveChanges, cancellationToken);
            }

            if (isValid && !baseRepositoryEvents.IsNull())
            {
                baseRepositoryEvents.AddManyEvent(new XBaseEventModel<IEnumerable<TEntity>>(items));
            }
        }

        /// <summary>
        /// Returns default when the Id is missing or soft-deleted; otherwise it returns the stored
        /// instance after copying onto it.
        /// </summary>
        public async Task<TEntity> UpdateAsync(TKey id, TEntity item, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var isExists = await IsExistsAsync(id, true, cancellationToken);
            if (!isExists)
            {
                return default(TEntity);
            }

            var isSucceed = false;
            // The entry is read after the existence check with no lock between them, so a
            // concurrent hard delete could make this lookup throw.
            var storedItem = store[id];

            try
            {
                // Every property except Id is copied from item onto the stored entity, so the
                // stored key cannot be changed through an update.
                storedItem = storedItem.UpdateData(item, ignorePropertyNames: new List<string>() { "Id" });
                store[id] = storedItem;
                isSucceed = true;
            }
            catch
            {
                isSucceed = false;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull())
            {
                // The event carries the incoming item and not the merged stored instance.
                baseRepositoryEvents.UpdateEvent(new XBaseEventModel<TEntity>(item));
            }

            // If UpdateData threw, this is still the stored instance as it was before the call.
            return storedItem;
        }

        /// <summary>
        /// Returns true when at least one item updated. For example, with three items where only
        /// the second exists, the result is true; with none existing it is false.
        /// </summary>
        public async Task<bool> UpdateRangeAsync(IEnumerable<TEntity> items, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var result = false;
            var isValid = !items.IsNull() && items.HasChild();
            if (!isValid)
            {
                return result;
            }

            foreach (var item in items)
            {
                var updated = await UpdateAsync(item.Id, item, saveChanges, cancellationToken);
                if (!updated.IsNullOrDefault() && !result)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// A soft-deleted entity counts as missing, so removing it again returns default, even when
        /// a hard delete is asked for.
        /// </summary>
        public async Task<TEntity> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var isExists = await IsExistsAsync(id, true, cancellationToken);
            if (!isExists)
            {
                return default(TEntity);
            }

            TEntity result;
            // Soft delete needs both the caller's flag and EnableSoftDelete in the configuration;
            // if either is off, the entry is removed from the store.
            if (softDelete && configuration.EnableSoftDelete)
            {
                var storedItem = store[id];
                // Sets the flag on the stored instance in place, so the change shows at once in
                // every query that filters on Deleted.
                storedItem.Deleted = true;
                result = storedItem;
            }
            else
            {
                // The entity is read before TryRemove so that the removed instance can be
                // returned.
                result = store[id];
                store.TryRemove(id, out _);
            }

            return result;
        }

        /// <summary>
        /// Removes by the item's Id only; other fields of the passed item are ignored.
        /// </summary>
        public async Task<TEntity> RemoveAsync(TEntity item, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var result = await RemoveAsync(item.Id, softDelete, saveChanges, cancellationToken);
            return result;
        }

        /// <summary>
        /// Removes each item in turn; null or empty input is ignored, and no range-level event is
        /// raised.
        /// </summary>
        public async Task RemoveRangeAsync(IEnumerable<TEntity> items, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)
        {
            var isValid = !items.IsNull() && items.HasChild();
            if (!isValid)
            {
                return;
            }

            foreach (var item in items)
            {
                await RemoveAsync(item, softDelete, saveChanges, cancellationToken);
            }
        }

        /// <summary>
        /// Counts entities in memory; with ignoreSoftDeleteds, soft-deleted ones are excluded.
        /// </summary>
        public async Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                // Builds x => !x.Deleted from the Deleted getter on the base entity type, so it
                // works for any TEntity. The same expression is built the same way in each read
                // method below.
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            var count = AsQueryable(predicate: notDeletedPredicate).Count();

            return count;
        }

        /// <summary>
        /// Ceiling division. For example, 25 items with pageSize 10 gives 25 / 10 = 2 with
        /// remainder 5, so the result is 3. A pageSize of zero throws DivideByZeroException.
        /// </summary>
        public async Task<int> PagesCountAsync(int pageSize, int? totalItems = default, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            // A supplied totalItems skips counting, and ignoreSoftDeleteds then has no effect.
            var count = totalItems ?? await CountAsync(ignoreSoftDeleteds, cancellationToken);
            var pagesCount = count / pageSize;

            if (count % pageSize > 0)
            {
                pagesCount++;
            }

            return pagesCount;
        }

        public async Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            // Keys are matched by their string forms, so GetKey runs reflection on each candidate
            // until one matches, rather than using a dictionary lookup.
            var exists = AsQueryable(predicate: notDeletedPredicate)
                .Any(x => GetKey(x).ToString() == id.ToString());

            return exists;
        }

        /// <summary>
        /// Builds a LINQ-to-objects query over the store's values, in this order: filter, then
        /// ordering, then includes, then AsNoTracking.
        /// </summary>
        public IQueryable<TEntity> AsQueryable(bool asNoTracking = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null)
        {
            IQueryable<TEntity> items = store.Values.AsQueryable();

            if (!predicate.IsNull())
            {
                // Caller expressions run in memory, so any method they call must work on plain
                // objects.
                items = items.Where(predicate);
            }

            if (!orderBuilder.IsNull())
            {
                items = orderBuilder(items);
            }

            if (!includeBuilder.IsNull())
            {
                items = includeBuilder(items);
            }

            if (asNoTracking)
            {
                items = items.AsNoTracking();
            }

            return items;
        }

        /// <summary>
        /// Returns the first entity whose key string equals id.ToString(), or null when none
        /// matches or the only match is soft-deleted.
        /// </summary>
        public async Task<TEntity> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            var entity = AsQueryable(predicate: notDeletedPredicate, includeBuilder: includeBuilder)
                .Where(x => GetKey(x).ToString() == id.ToString()).FirstOrDefault();

            return entity;
        }

        public async Task<IEnumerable<TEntity>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            // ToList runs the query, so the result reflects the store at the time of the call.
            var entities = AsQueryable(predicate: notDeletedPredicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder).ToList();

            return entities;
        }

        public IAsyncEnumerable<TEntity> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            // Nothing runs until the result is enumerated, so entities added or deleted before
            // then affect what is returned.
            var items = AsQueryable(predicate: notDeletedPredicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder)
                .ToAsyncEnumerable();

            return items;
        }

        /// <summary>
        /// The soft-delete filter is applied first and the caller's predicate after it; the first
        /// match in dictionary order is returned, or null.
        /// </summary>
        public async Task<TEntity> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            var entity = AsQueryable(predicate: notDeletedPredicate, includeBuilder: includeBuilder)
                .Where(predicate).FirstOrDefault();

            return entity;
        }

        /// <summary>
        /// Like FindOneAsync, but it returns every match as a list and applies the optional
        /// ordering.
        /// </summary>
        public async Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            Expression<Func<TEntity, bool>> notDeletedPredicate = null;

            if (ignoreSoftDeleteds)
            {
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                notDeletedPredicate = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(Expression.Property(parameter, typeof(XBaseEntity<TKey>).GetMethod("get_Deleted"))), parameter);
            }

            var entities = AsQueryable(predicate: notDeletedPredicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder)
                .Where(predicate).ToList();

            return entities;
        }

        /// <summary>
        /// Normalizes the query first, then loads the predicate's matches, applies the text filter,
        /// counts, and only then sorts and pages.
        /// </summary>
        public async Task<XQueryResult<TEntity>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            query = IQueryableExtensions.NormalizeQuery(query, configuration);

            // A null predicate means all entities; the soft-delete filter still applies.
            IEnumerable<TEntity> items = await FindManyAsync(predicate ?? (x => true), ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);
            // The total is counted after the predicate and soft-delete filter but before
            // query.Filter, so TotalItems can be greater than TotalFilteredItems.
            var totalItemsCount = items.Count();

            if (!query.Filter.IsNullOrEmpty())
            {
                items = items.ApplyFilter(query.Filter);
            }

            var filteredItemsCount = items.Count();
            var totalPagesCount = query.CountPages(totalItemsCount);
            var filteredPagesCount = query.CountPages(filteredItemsCount);

            // Sorting and paging are skipped when nothing matched, and the empty sequence is
            // returned as is.
            if (totalItemsCount > 0 && filteredItemsCount > 0)
            {
                items = items.ToList().ApplySorting(query.SortBy, query.IsAscending);
                // Paging runs after sorting, so each page is a slice of the sorted list.
                items = items.ToList().ApplyPaging(query.Page, query.PageSize);
            }

            var result = new XQueryResult<TEntity>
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

        /// <summary>
        /// Always returns zero, because writes to the store take effect when made and there is
        /// nothing pending to save.
        /// </summary>
        public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return await Task.Run(() => 0, cancellationToken);
        }

        /// <summary>
        /// Reads the "Id" property of the runtime type by reflection. An empty string yields
        /// default(TKey), a Guid-shaped string with a Guid key and any string key return item.Id
        /// directly, and anything else goes through FromJSON into TKey.
        /// </summary>
        public TKey GetKey(TEntity item)
        {
            // Uses the runtime type, so an Id property declared on a subclass is found as well.
            var allProperties = item.GetType().GetProperties();
            var keyProperty = allProperties.FirstOrDefault(p => p.Name == "Id");

            var key = string.Empty;
            if (keyProperty.IsNull())
            {
                key = string.Empty;
            }
            else
            {
                key = keyProperty.GetValue(item).ToString();
            }

            if (key.IsNullOrEmpty())
            {
                return default(TKey);
            }
            else if ((key.IsGuid() && typeof(TKey) == typeof(Guid)) || typeof(TKey) == typeof(string))
            {
                return item.Id;
            }
            else
            {
                return key.FromJSON<TKey>();
            }
        }

        /// <summary>
        /// Writes the key through reflection on the runtime type; if the type has no Id property,
        /// the item is left unchanged.
        /// </summary>
        public void SetKey(ref TEntity item, TKey id)
        {
            var allProperties = item.GetType().GetProperties();
            var keyProperty = allProperties.FirstOrDefault(p => p.Name == "Id");

            if (keyProperty.IsNull())
            {
                return;
            }
            else
            {
                // Convert.ChangeType cannot target Nullable<T>, so a nullable Id is converted to
                // its underlying type. A null id skips conversion and sets null.
                Type propertyType = Nullable.GetUnderlyingType(keyProperty.PropertyType) ?? keyProperty.PropertyType;
                var safeValue = (id == null) ? null : Convert.ChangeType(id, propertyType);
                keyProperty.SetValue(item, safeValue, null);
            }
        }

        /// <summary>
        /// Returns the same item it was given, with its Id set when a key was generated.
        /// </summary>
        public async Task<TEntity> HandleKeyAsync(TEntity item, CancellationToken cancellationToken = default)
        {
            var keyType = typeof(TKey);

            // Only Guid and string keys are generated, and only when a generator is present and
            // reports the current Id as empty. Other key types are stored as supplied.
            if ((keyType == typeof(Guid) || keyType == typeof(string)) && !keyGenerator.IsNull() && keyGenerator.IsEmpty(item.Id))
            {
                // The generator receives this repository, so it can look at existing entries when
                // making a key.
                var newKey = await keyGenerator.GenerateKey(this, default);
                SetKey(ref item, newKey);
            }

            return item;
        }

        /// <summary>
        /// There is no change tracker in memory, so the Detach overloads and Dispose do nothing.
        /// </summary>
        public void Detach(TEntity item)
        {

        }

        public void Detach(IEnumerable<TEntity> items)
        {

        }

        public void Detach(XQueryResult<TEntity> query)
        {

        }

        public void Dispose()
        {

        }
    }
}
