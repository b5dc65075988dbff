/*
 * Implements a generic Entity Framework Core repository for entities keyed by TKey that carry a
 * Deleted flag used for soft deletion. Every write stages changes on the DbSet taken from the unit
 * of work, optionally saves through SaveChangesAsync, and raises an event on the optional events
 * sink only when the save reported at least one affected row. Reads build a query through
 * AsQueryable, materialise it, and then match keys or caller predicates in memory. GetKey, SetKey
 * and HandleKeyAsync read and assign the Id by reflection, giving Guid and string keys from the
 * optional key generator before an insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using xCommons.Extensions;
using xDataService.Configuration;
using xDataService.Db;
using xDataService.Extensions;
using xDataService.Interfaces;
using xDataService.Models;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Providers
{
    public abstract class XBaseEFRepository<T, TKey, TDbContext>
    : IXBaseRepository<T, TKey>
    where T : XBaseEntity<TKey>
    where TDbContext : XDbContext
    {
        /// <summary>
        /// Resolved once in the constructor from the unit of work, so every operation of this
        /// instance uses the same set and context.
        /// </summary>
        public readonly DbSet<T> dbSet;
        private readonly IXKeyGenerator<T, TKey> keyGenerator;
        /// <summary>
        /// The unit of work is disposed together with this repository in Dispose.
        /// </summary>
        public readonly IXUnitOfWorks<TDbContext> unitOfWorks;
        public readonly XDataServiceConfiguration configuration;
        /// <summary>
        /// May be null; every event call is guarded by a null check and runs only after a save that
        /// affected rows.
        /// </summary>
        private readonly IXBaseRepositoryEvents<T> baseRepositoryEvents;



        public XBaseEFRepository (
            IXUnitOfWorks<TDbContext> unitOfWorks,
            XDataServiceConfiguration configuration,
            IXKeyGenerator<T, TKey> keyGenerator = null,
            IXBaseRepositoryEvents<T> baseRepositoryEvents = null
        ) {
            this.unitOfWorks = unitOfWorks;
            this.keyGenerator = keyGenerator;
            this.configuration = configuration;
            // Set only after unitOfWorks is assigned, since the DbSet is fetched through it.
            dbSet = unitOfWorks.GetDbSet<T, TKey> ();
            this.baseRepositoryEvents = baseRepositoryEvents;
        }



        public async Task<T> AddAsync (
            T item,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // Runs first so a generated Guid or string key is on the item before it is staged for
            // insert.
            item = await HandleKeyAsync (item, cancellationToken);
            var entry = await dbSet.AddAsync (item, cancellationToken);
            var isSucceed = false;

            // With saveChanges false the item stays staged, no event is raised and the method
            // returns default even though the add is pending.
            if (saveChanges) {
                var savedCount = await SaveChangesAsync (cancellationToken);
                isSucceed = savedCount > 0;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull ()) { baseRepositoryEvents.AddEvent (new XBaseEventModel<T> (entry.Entity)); }

            // Null or default means either nothing was saved or saving was deferred to the caller.
            return !isSucceed ? default : entry.Entity;
        }

        public async Task<T> AddOrUpdateAsync (
            T item,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // Soft-deleted rows count in this check, so an item whose key matches a soft-deleted
            // row updates it rather than being added a second time.
            var isExists = await IsExistsAsync (GetKey (item), false, cancellationToken);
            // The key is read twice through reflection, once for the existence check and once for
            // the update.
            return !isExists
                ? await AddAsync (item, saveChanges, cancellationToken)
                : await UpdateAsync (GetKey (item), item, saveChanges, cancellationToken);
        }

        public async Task AddRangeAsync (
            IEnumerable<T> items,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // Keys for all items are resolved concurrently through Task.WhenAll before the whole
            // batch is staged in one call.
            await dbSet.AddRangeAsync (
                await Task.WhenAll (
                    items
                    .Select (async i => await HandleKeyAsync (i))),
                cancellationToken
            );
            var isSucceed = false;

            if (saveChanges) {
                var savedCount = await SaveChangesAsync (cancellationToken);
                isSucceed = savedCount > 0;
            }

            // The event carries the items sequence as passed in, not the tracked entries.
            if (isSucceed && !baseRepositoryEvents.IsNull ()) { baseRepositoryEvents.AddManyEvent (new XBaseEventModel<IEnumerable<T>> (items)); }
        }

        public async Task<T> UpdateAsync (
            TKey id,
            T item,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // The lookup includes soft-deleted rows and returns an untracked copy. Attaching it
            // and setting Modified marks every property as changed. An unknown id updates nothing.
            var storedItem = await GetAsync (id, false, null, cancellationToken);
            if (storedItem.IsNullOrDefault ()) {
                return default;
            }
            // Copies the incoming values onto the stored copy while keeping its "Id", so an item
            // with a different Id still updates the row found by id.
            storedItem.UpdateData (item, ignorePropertyNames: new List<string> { "Id" });
            var entry = dbSet.Attach (storedItem);
            entry.State = EntityState.Modified;
            var isSucceed = false;

            if (saveChanges) {
                var savedCount = await SaveChangesAsync (cancellationToken);
                isSucceed = savedCount > 0;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull ()) { baseRepositoryEvents.UpdateEvent (new XBaseEventModel<T> (entry.Entity)); }

            return !isSucceed ? default : entry.Entity;
        }

        /// <summary>
        /// Attaches the given instances as they are, with no lookup, so every property of each item
        /// is written and the items must carry existing keys.
        /// </summary>
        public async Task<bool> UpdateRangeAsync (
            IEnumerable<T> items,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            items.ToList ().ForEach (i => {
                var entry = dbSet.Attach (i);
                entry.State = EntityState.Modified;
            });

            var isSucceed = false;

            if (saveChanges) {
                var savedCount = await SaveChangesAsync (cancellationToken);
                isSucceed = savedCount > 0;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull ()) { baseRepositoryEvents.UpdateManyEvent (new XBaseEventModel<IEnumerable<T>> (items)); }

            // True only when saving was requested and at least one row was affected.
            return isSucceed;
        }

        public async Task<T> RemoveAsync (
            TKey id,
            bool softDelete = true,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // Soft-deleted rows are included, so removing an already soft-deleted row finds it
            // again rather than returning default.
            var item = await GetAsync (id, false, null, cancellationToken);
            if (item.IsNullOrDefault())
            {
                return default;
            }

            EntityEntry<T> entry;
            // A soft delete needs both the argument and the configuration switch; if either is
            // off, the row is physically removed.
            if (softDelete && configuration.EnableSoftDelete) {
                item.Deleted = true;
                // Update marks the detached copy as modified, so the save writes the Deleted flag
                // along with all other columns.
                entry = dbSet.Update (item);
            } else {
                entry = dbSet.Remove (item);
            }
            var isSucceed = false;

            if (saveChanges) {
                var savedCount = await SaveChangesAsync (cancellationToken);
                isSucceed = savedCount > 0;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull ()) { baseRepositoryEvents.RemoveEvent (new XBaseEventModel<T> (entry.Entity)); }

            return !isSucceed ? default : entry.Entity;
        }

        public async Task<T> RemoveAsync (
            T item,
            bool softDelete = true,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // Only the item's Id is used; the row is fetched again, so unsaved changes on the
            // passed instance are not written.
            var result = await RemoveAsync (item.Id, softDelete, saveChanges, cancellationToken);
            return result;
        }

        public async Task RemoveRangeAsync (
            IEnumerable<T> items,
            bool softDelete = true,
            bool saveChanges = true,
            CancellationToken cancellationToken = default
        ) {
            // Unlike the single-item overload, the given instances are staged directly without
            // fetching them first.
            if (softDelete && configuration.EnableSoftDelete) {
                foreach (var item in items) {
                    item.Deleted = true;
                }
                dbSet.UpdateRange (items);
            } else {
                dbSet.RemoveRange (items);
            }

            var isSucceed = false;

            if (saveChanges) {
                var savedCount = await SaveChangesAsync (cancellationToken);
                isSucceed = savedCount > 0;
            }

            if (isSucceed && !baseRepositoryEvents.IsNull ()) { baseRepositoryEvents.RemoveManyEvent (new XBaseEventModel<IEnumerable<T>> (items)); }
        }

        /// <summary>
        /// With ignoreSoftDeleteds true the count runs with the !Deleted filter on the database
        /// side; otherwise all rows are counted.
        /// </summary>
        public async Task<int> CountAsync (
            bool ignoreSoftDeleteds = true,
            CancellationToken cancellationToken = default
        ) => ignoreSoftDeleteds
            ? await dbSet.CountAsync (x => !x.Deleted, cancellationToken)
            : await dbSet.CountAsync (cancellationToken);

        public async Task<int> PagesCountAsync (
            int pageSize,
            int? totalItems = default,
            bool ignoreSoftDeleteds = true,
            CancellationToken cancellationToken = default
        ) {
            // A supplied totalItems skips the count query, including a value of zero.
            var count = totalItems ?? await CountAsync (ignoreSoftDeleteds, cancellationToken);
            var pagesCount = count / pageSize;
            // Rounds up: 25 items with a page size of 10 give 25 / 10 = 2 full pages, plus one for
            // the remainder of 5, so 3. A pageSize of zero throws DivideByZeroException.
            if (count % pageSize > 0)
                pagesCount++;

            return pagesCount;
        }

        public IQueryable<T> AsQueryable (
            bool asNoTracking = true,
            Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null
        ) {
            // Steps are applied in a fixed order: filter, then includes, then ordering, so the
            // ordering function receives the query with includes attached.
            var query = dbSet.AsQueryable ();

            if (!predicate.IsNull ()) {
                query = query.Where (predicate);
            }

            if (!includeBuilder.IsNull ()) {
                query = includeBuilder (query);
            }

            if (!orderBuilder.IsNull ()) {
                query = orderBuilder (query);
            }

            return query;
        }

        /// <summary>
        /// Loads every row that passes the soft-delete filter and then picks the match in memory by
        /// comparing the string forms of the keys, so "42" and 42 match.
        /// </summary>
        public async Task<T> GetAsync (
            TKey id,
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null,
            CancellationToken cancellationToken = default
        ) {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds) {
                predicate = x => !x.Deleted;
            }

            var items = await AsQueryable (true, predicate, null, includeBuilder).ToListAsync (cancellationToken);
            // If several rows share the same string form of key, the first in the loaded order is
            // returned; none gives default.
            return items.FirstOrDefault (x => GetKey (x).ToString () == id.ToString ());
        }

        public async Task<IEnumerable<T>> GetAllAsync (
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null,
            CancellationToken cancellationToken = default
        ) {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds) {
                predicate = x => !x.Deleted;
            }

            var items = await AsQueryable (true, predicate, orderBuilder, includeBuilder).ToListAsync (cancellationToken);

            return items;
        }

        /// <summary>
        /// Returns a deferred stream; the query runs only when the caller enumerates it, and each
        /// enumeration runs it again.
        /// </summary>
        public IAsyncEnumerable<T> GetAllAsAsyncEnumerable (
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null
        ) {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds) {
                predicate = x => !x.Deleted;
            }

            var items = AsQueryable (true, predicate, orderBuilder, includeBuilder).AsAsyncEnumerable ();

            return items;
        }

        /// <summary>
        /// Only the soft-delete filter and includes reach the database; the caller's predicate is
        /// compiled and evaluated in memory over all loaded rows.
        /// </summary>
        public async Task<T> FindOneAsync (
            Expression<Func<T, bool>> predicate,
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null,
            CancellationToken cancellationToken = default
        ) {
            Expression<Func<T, bool>> notDeletedPredicate = null;
            if (ignoreSoftDeleteds) {
                notDeletedPredicate = x => !x.Deleted;
            }

            var items = await AsQueryable (true, notDeletedPredicate, null, includeBuilder).ToListAsync (cancellationToken);
            // FirstOrDefault follows the database's natural order because no ordering is applied
            // here.
            return items.FirstOrDefault (predicate.Compile ());
        }

        /// <summary>
        /// The order from orderBuilder is kept because Where over the loaded list preserves
        /// sequence order.
        /// </summary>
        public async Task<IEnumerable<T>> FindManyAsync (
            Expression<Func<T, bool>> predicate,
            bool ignoreSoftDeleteds = true,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null,
            CancellationToken cancellationToken = default
        ) {
            Expression<Func<T, bool>> notDeletedPredicate = null;
            if (ignoreSoftDeleteds) {
                notDeletedPredicate = x => !x.Deleted;
            }

            var items = await AsQueryable (true, notDeletedPredicate, orderBuilder, includeBuilder).ToListAsync (cancellationToken);

            // The result is a lazy Where over the loaded list, so the compiled predicate runs
            // again each time the sequence is enumerated.
            return items.Where (predicate.Compile ());
        }

        public async Task<XQueryResult<T>> QueryAsync (
            XQuery query,
            bool ignoreSoftDeleteds = true,
            Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null,
            CancellationToken cancellationToken = default
        ) {
            // The normalised query replaces the argument, and its Page, PageSize and other values
            // are used for every step below and for the result.
            query = query.NormalizeQuery (configuration);
            // A missing predicate becomes one that accepts all rows, so the total counts every row
            // passing the soft-delete filter.
            var items = await FindManyAsync (predicate ?? (x => true), ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);
            // The total is taken before the text filter, so TotalItems and TotalPages describe the
            // unfiltered set and the Filtered values describe what remains.
            var totalItemsCount = items.Count ();

            //? Filtering
            if (!query.Filter.IsNullOrEmpty ()) {
                items = items.ApplyFilter (query.Filter);
            }
            var filteredItemsCount = items.Count ();

            //? Pagination
            var totalPagesCount = query.CountPages (totalItemsCount);
            var filteredPagesCount = query.CountPages (filteredItemsCount);

            //? Sorting & Paging
            if (totalItemsCount > 0 && filteredItemsCount > 0) {
                // Materialising first keeps the filter from running again for sorting and paging.
                items = items
                    .ToList ()
                    .ApplySorting (query.SortBy, query.IsAscending)
                    .ApplyPaging (query.Page, query.PageSize);
            }

            var result = new XQueryResult<T> {
                Page = query.Page,
                Items = items.ToList (),
                PageSize = query.PageSize,
                TotalPages = totalPagesCount,
                TotalItems = totalItemsCount,
                TotalFilteredPages = filteredPagesCount,
                TotalFilteredItems = filteredItemsCount
            };

            return result;
        }

        /// <summary>
        /// Like GetAsync, this loads all rows that pass the soft-delete filter and compares the
        /// string forms of the keys in memory.
        /// </summary>
        public async Task<bool> IsExistsAsync (
            TKey id,
            bool ignoreSoftDeleteds = true,
            CancellationToken cancellationToken = default
        ) {
            Expression<Func<T, bool>> predicate = null;
            if (ignoreSoftDeleteds) {
                predicate = x => !x.Deleted;
            }

            var items = await AsQueryable (true, predicate).ToListAsync (cancellationToken);
            return items.Any (x => GetKey (x).ToString () == id.ToString ());
        }

        /// <summary>
        /// All writes in this class go through here, so the tracking rule below applies to each of
        /// them.
        /// </summary>
        public async Task<int> SaveChangesAsync (CancellationToken cancellationToken = default) {
            var result = await unitOfWorks.SaveChangesAsync (cancellationToken);
            // Reads are untracked, so saved entries are let go for later writes to attach their copies.
            if (!configuration.EnableTracking) { unitOfWorks.DbContext.ChangeTracker.Clear (); }
            return result;
        }

        public TKey GetKey (
            T item
        ) {
            // The key is read by reflection from the runtime type's "Id" property. Guid and string
            // keys are returned directly; an int Id of 42 becomes "42" and is parsed back to 42. A
            // missing property, null or empty string yields default(TKey).
            var properties = item.GetType ().GetProperties ();
            // The lookup matches the name exactly, and FirstOrDefault takes the first such
            // property when a derived type hides "Id".
            var idProperty = properties.FirstOrDefault (p => p.Name == "Id");
            var idAsJson = string.Empty;

            if (idProperty.IsNull ()) {
                idAsJson = string.Empty;
            } else {
                idAsJson = idProperty.GetValue (item)?.ToString ();
            }

            if (idAsJson.IsNullOrEmpty ()) {
                return default;
            } else if((idAsJson.IsGuid() && typeof(TKey) == typeof(Guid)) || typeof(TKey) == typeof(string)) {
                return item.Id;
            } else return idAsJson.FromJSON<TKey> ();
            
        }

        /// <summary>
        /// Does nothing when the runtime type has no "Id" property.
        /// </summary>
        public void SetKey (
            ref T item,
            TKey id
        ) {
            var properties = item.GetType().GetProperties();
            var idProperty = properties.FirstOrDefault(p => p.Name == "Id");
            if(idProperty.IsNull()) {
                return;
            }

            // Unwraps a nullable property type, so a key can be assigned to an "Id" declared as
            // int? or Guid?.
            var propertyType = Nullable.GetUnderlyingType(idProperty.PropertyType) ?? idProperty.PropertyType;
            // A null id is written as null; otherwise Convert.ChangeType converts it to the
            // property type and throws if the conversion is not supported.
            var safeValue = (id == null) ? null : Convert.ChangeType(id, propertyType);

            idProperty.SetValue(item, safeValue, null);
        }

        public async Task<T> HandleKeyAsync (
            T item,
            CancellationToken cancellationToken = default
        ) {
            var keyType = typeof (TKey);
            // Only Guid and string keys are generated here, and only when a generator is present
            // and reports the current Id as empty; other key types are left unchanged.
            if ((keyType == typeof (Guid )
                || keyType == typeof(string))
                && !keyGenerator.IsNull ()
                && keyGenerator.IsEmpty (item.Id)
            ) {
                // The generator receives this repository, so it can query the set, for example to
                // check a new key.
                var newKey = await keyGenerator.GenerateKey (this, default);
                SetKey (ref item, newKey);
            }

            return item;
        }




        /// <summary>
        /// Setting Detached removes the entry from the context's change tracker, so later saves
        /// ignore it and the instance can be attached again.
        /// </summary>
        public void Detach (
            T item
        ) {
            if (item.IsNull ()) { return; }

            Entry (item).State = EntityState.Detached;
        }

        public void Detach (
            IEnumerable<T> items
        ) {
            // Null or empty collections return at once; each item is then handled by the
            // single-item overload, which skips nulls.
            if (items.IsNull () || !items.HasChild ()) { return; }

            items.ToList ().ForEach (item => {
                Detach (item);
            });
        }

        public void Detach (
            XQueryResult<T> query
        ) {
            // Only the page of items held by the result is detached.
            if (query.IsNull () || !query.Items.HasChild ()) { return; }

            Detach (query.Items);
        }

        public void Dispose () {
            unitOfWorks.Dispose ();
        }

        /// <summary>
        /// Reads every public property of the runtime type and passes the value sequence, without
        /// property names, to ToJSON.
        /// </summary>
        public string GetPropValues (
            T item
        ) {
            var properties = item.GetType ().GetProperties ();
            var values = properties.Select (p => p.GetValue (item));

            return values.ToJSON ();
        }

        public EntityEntry<T> Entry (
            T item
        ) {
            // Calling Entry on an untracked instance starts tracking it in the Detached state.
            return unitOfWorks.DbContext.Entry (item);
        }
    }
}
