/*
 * Declares the HTTP surface of a repository-backed controller: add, read, find, query, update,
 * existence check and remove for one entity type. Binding attributes fix where each input comes
 * from: ids and find text from the route, single entities and XBaseRangeRequest batches from the
 * body, and flags and XQuery from the query string. DefaultOrderBuilder and DefaultIncludeBuilder
 * share the builder types of IXBaseRepository, and the useDefaultOrders and useDefaultIncludes
 * flags, false by default, appear alongside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Interfaces
{
#pragma warning disable CA1815 // Override equals and operator equals on value types
    public interface IXBaseRepositoryController<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        /// <summary>
        /// Exposes the repository the actions work through, typed on the same TEntity and TKey.
        /// </summary>
        IXBaseRepository<TEntity, TKey> Repository { get; }
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }
        Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

        #region Add
#pragma warning disable CA1716 // Identifiers should not match keywords
        Task<ActionResult<TEntity>> Add([FromBody] TEntity item, CancellationToken cancellationToken = default);
#pragma warning restore CA1716 // Identifiers should not match keywords

        Task<ActionResult<TEntity>> AddOrUpdate([FromBody] TEntity item, CancellationToken cancellationToken = default);

        Task<ActionResult> AddMany([FromBody] XBaseRangeRequest<TEntity> request, CancellationToken cancellationToken = default);
        #endregion Add

        #region Retrieving
        Task<ActionResult<TEntity>> Get([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

        Task<ActionResult<IEnumerable<TEntity>>> GetAll([FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// FindOne and FindMany take a plain string from the route, unlike Query, which binds a
        /// structured XQuery from the query string.
        /// </summary>
        Task<ActionResult<TEntity>> FindOne([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

        Task<ActionResult<IEnumerable<TEntity>>> FindMany([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

        Task<ActionResult<XQueryResult<TEntity>>> Query([FromQuery] XQuery query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);
        #endregion Retrieving

        #region Modifying

        Task<ActionResult<TEntity>> Update([FromRoute] TKey id, [FromBody] TEntity item, CancellationToken cancellationToken = default);

        Task<ActionResult<bool>> UpdateMany([FromBody] XBaseRangeRequest<TEntity> request, CancellationToken cancellationToken = default);

        Task<ActionResult<bool>> IsExists([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

        /// <summary>
        /// softDelete is bound from the query string and defaults to true when the request omits
        /// it.
        /// </summary>
        Task<ActionResult<TEntity>> Remove([FromRoute] TKey id, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default);

        /// <summary>
        /// RemoveMany and AddMany return a bare ActionResult with no body type, while UpdateMany
        /// returns a bool.
        /// </summary>
        Task<ActionResult> RemoveMany([FromBody] XBaseRangeRequest<TEntity> request, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default);
        #endregion Modifying
    }
#pragma warning restore CA1815 // Override equals and operator equals on value types
}
