/*
 * Declares the generic data-access contract for entities derived from XBaseEntity<TKey>: add,
 * update, remove, count, read, paged query, key handling and detaching. Writes take saveChanges,
 * defaulting to true, so several calls can be staged with false and committed once through
 * SaveChangesAsync. Reads and counts take ignoreSoftDeleteds and removes take softDelete, both
 * defaulting to true, and ordering and eager loading are passed as builder functions over
 * IQueryable, the shape EF Core's Include chains produce.
 */
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Interfaces
{
    /// <summary>
    /// Non-generic marker of every repository.
    /// </summary>
    public interface IXBaseRepository { }

    /// <summary>
    /// Extends the non-generic marker, so repositories of any entity type share one common
    /// interface type, and IDisposable, so holders can release them.
    /// </summary>
    public interface IXBaseRepository<T, TKey> : IXBaseRepository, IDisposable
        where T : XBaseEntity<TKey>
    {
        #region Adds
        Task<T> AddAsync(T item, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task<T> AddOrUpdateAsync(T item, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task AddRangeAsync(IEnumerable<T> items, bool saveChanges = true, CancellationToken cancellationToken = default);
        #endregion

        #region Updates
        Task<T> UpdateAsync(TKey id, T item, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task<bool> UpdateRangeAsync(IEnumerable<T> items, bool saveChanges = true, CancellationToken cancellationToken = default);
        #endregion

        #region Deletes
        Task<T> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task<T> RemoveAsync(T item, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task RemoveRangeAsync(IEnumerable<T> items, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default);
        #endregion

        #region Counts
        Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);
        /// <summary>
        /// totalItems is nullable and defaults to null; a caller that already holds a count can
        /// pass it along with pageSize.
        /// </summary>
        Task<int> PagesCountAsync(int pageSize, int? totalItems = null, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);
        #endregion

        #region Gets
        /// <summary>
        /// Returns a composable query rather than loaded results; asNoTracking defaults to true,
        /// and predicate, orderBuilder and includeBuilder are each optional.
        /// </summary>
        IQueryable<T> AsQueryable(bool asNoTracking = true, Expression<Func<T, bool>> predicate = null, Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null);

        Task<T> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<T>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        IAsyncEnumerable<T> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true, Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null);

        Task<T> FindOneAsync(Expression<Func<T, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<T>> FindManyAsync(Expression<Func<T, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Combines an XQuery with an optional predicate, ordering and includes, and returns an
        /// XQueryResult rather than a plain sequence.
        /// </summary>
        Task<XQueryResult<T>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<T, bool>> predicate = null, Func<IQueryable<T>, IOrderedQueryable<T>> orderBuilder = null, Func<IQueryable<T>, IIncludableQueryable<T, object>> includeBuilder = null, CancellationToken cancellationToken = default);

        Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);
        #endregion

        #region Saving Changes
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        #endregion

        #region Preparations
        TKey GetKey(T item);
        /// <summary>
        /// The item is passed by ref, so an implementation may replace the caller's reference, not
        /// only set the key on it.
        /// </summary>
        void SetKey(ref T item, TKey id);
        Task<T> HandleKeyAsync(T item, CancellationToken cancellationToken = default);
        #endregion

        #region Dettachments
        /// <summary>
        /// Three overloads detach a single item, a sequence, or every item inside a query result.
        /// </summary>
        void Detach(T item);
        void Detach(IEnumerable<T> items);
        void Detach(XQueryResult<T> query);
        #endregion
    }
}
