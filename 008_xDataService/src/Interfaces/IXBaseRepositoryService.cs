/*
 * Declares a DTO-facing counterpart of IXBaseRepository: the same add, update, remove, count and
 * read operations, but taking and returning TDto while predicates, orders and includes stay typed
 * on TEntity. Queries are therefore shaped against the entity model while results come back as
 * DTOs, and AutoMapper's IMapper and MapperConfiguration are exposed. The underlying repository is
 * exposed too, giving callers its key, detach, AsQueryable and SaveChangesAsync members.
 */
using AutoMapper;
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
    /// TDto is constrained to XBaseEntityDto&lt;TKey&gt;, so entity and DTO share the key type used
    /// by GetAsync, UpdateAsync and RemoveAsync.
    /// </summary>
    public interface IXBaseRepositoryService<TEntity, TDto, TKey> : IDisposable
        where TEntity : XBaseEntity<TKey>
        where TDto : XBaseEntityDto<TKey>
    {
        IMapper Mapper { get; }
        IXBaseRepository<TEntity, TKey> Repository { get; }
        MapperConfiguration MapperConfiguration { get; }

        #region Adds
        /// <summary>
        /// With saveChanges false, staged writes can be committed later through
        /// Repository.SaveChangesAsync, since this interface declares no save method of its own.
        /// </summary>
        Task<TDto> AddAsync(TDto item, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task<TDto> AddOrUpdateAsync(TDto item, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task AddRangeAsync(IEnumerable<TDto> items, bool saveChanges = true, CancellationToken cancellationToken = default);
        #endregion

        #region Updates
        Task<TDto> UpdateAsync(TKey id, TDto item, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task<bool> UpdateRangeAsync(IEnumerable<TDto> items, bool saveChanges = true, CancellationToken cancellationToken = default);
        #endregion

        #region Deletes
        Task<TDto> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task<TDto> RemoveAsync(TDto item, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default);
        Task RemoveRangeAsync(IEnumerable<TDto> items, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default);
        #endregion

        #region Counts
        Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);
        Task<int> PagesCountAsync(int pageSize, int? totalItems = null, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);
        #endregion

        #region Gets
        /// <summary>
        /// includeBuilder works on IQueryable&lt;TEntity&gt;, so related data is chosen on
        /// entities, not on the DTO type returned.
        /// </summary>
        Task<TDto> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<TDto>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the repository's version, this one also takes a cancellationToken.
        /// </summary>
        IAsyncEnumerable<TDto> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        Task<TDto> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<TDto>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The predicate is an expression over TEntity, while the XQueryResult carries TDto items.
        /// </summary>
        Task<XQueryResult<TDto>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
        Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);
        #endregion
    }
}
