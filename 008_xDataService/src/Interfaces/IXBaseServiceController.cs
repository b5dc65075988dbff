/*
 * Declares a generic CRUD controller contract for entities keyed by TKey, where callers exchange
 * TDto objects and every action returns an ASP.NET Core ActionResult. Each action takes a
 * cancellation token. RepositoryService, DefaultOrderBuilder and DefaultIncludeBuilder sit next to
 * read actions that take useDefaultOrders and useDefaultIncludes flags, both defaulting to false.
 * The soft-delete flags on reads and removals default to true.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Interfaces
{
    public interface IXBaseServiceController<TEntity, TDto, TKey>
        where TEntity : XBaseEntity<TKey>
        where TDto : XBaseEntityDto<TKey>
    {
        IXBaseRepositoryService<TEntity, TDto, TKey> RepositoryService { get; }
        /// <summary>
        /// Takes a query and returns it ordered. The IOrderedQueryable return type means the
        /// builder must end with an OrderBy-style call rather than returning the input unchanged.
        /// </summary>
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }
        /// <summary>
        /// The IIncludableQueryable return type matches what EF Core's Include and ThenInclude
        /// calls produce.
        /// </summary>
        Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

        Task<ActionResult<TDto>> Add(TDto item, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult<TDto>> AddOrUpdate(TDto item, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult> AddMany(XBaseRangeRequest<TDto> request, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The id is bound from the route and the flags from the query string, so
        /// "?useDefaultIncludes=true" turns on the default includes for a single lookup.
        /// </summary>
        Task<ActionResult<TDto>> Get([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult<IEnumerable<TDto>>> GetAll([FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult<TDto>> FindOne([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult<IEnumerable<TDto>>> FindMany([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// The XQuery object is bound from the query string, and its result comes back wrapped in
        /// an XQueryResult.
        /// </summary>
        Task<ActionResult<XQueryResult<TDto>>> Query([FromQuery] XQuery query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default(CancellationToken));

        Task<ActionResult<TDto>> Update([FromRoute] TKey id, [FromBody] TDto item, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult<bool>> UpdateMany([FromBody] XBaseRangeRequest<TDto> request, CancellationToken cancellationToken = default(CancellationToken));

        Task<ActionResult<bool>> IsExists([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeletedss = true, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// softDelete defaults to true, so a request that omits it is treated as a soft delete.
        /// </summary>
        Task<ActionResult<TDto>> Remove([FromRoute] TKey id, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default(CancellationToken));
        Task<ActionResult> RemoveMany([FromBody] XBaseRangeRequest<TDto> request, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default(CancellationToken));
    }
}
