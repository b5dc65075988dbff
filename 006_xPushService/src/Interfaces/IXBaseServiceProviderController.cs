/*
 * Mirrors the entity-based controller contract but moves TDto objects over HTTP instead of
 * TEntity, with a provider typed on a DTO hub. Ordering and include builders still target
 * IQueryable<TEntity>, so defaults are written against entity members even though responses carry
 * DTOs. Routes, query flags and their defaults match the entity-based controller member for
 * member.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using xModels.Base;
using xModels.Dtos;
using xPushService.Base;

namespace xPushService.Interfaces;

/// <summary>
/// THub must be a DTO hub over the same TEntity, TDto and TKey, tying controller, provider and hub
/// to one type triple.
/// </summary>
public interface IXBaseServiceProviderController<TEntity, TDto, TKey, THub>
    where TEntity : XBaseEntity<TKey>
    where TDto : XBaseEntityDto<TKey>
    where THub : XBaseDtoHub<TEntity, TDto, TKey>
{
    /// <summary>
    /// Unlike the entity controller, the provider here is a DTO provider keyed by the same four
    /// type parameters.
    /// </summary>
    IXBaseDtoProvider<TEntity, TDto, TKey, THub> Provider { get; }

    Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }

    Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

    /// <summary>
    /// The body binds to TDto, so clients post the DTO shape, not the stored entity.
    /// </summary>
    [HttpPost]
    Task<ActionResult<TDto>> Add([FromBody] TDto item, [FromQuery] bool saveChanges = true, CancellationToken cancellationToken = default);

    [HttpPut("{id}")]
    Task<ActionResult<TDto>> Update([FromRoute] TKey id, [FromBody] TDto item, [FromQuery] bool saveChanges = true, CancellationToken cancellationToken = default);

    [HttpDelete("{id}")]
    Task<ActionResult<TDto>> Remove([FromRoute] TKey id, [FromQuery] bool softDelete = true, [FromQuery] bool saveChanges = true, CancellationToken cancellationToken = default);

    [HttpGet("{id}/[action]")]
    Task<ActionResult<bool>> IsExists([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns long, while the provider contracts count with int.
    /// </summary>
    [HttpGet("Count")]
    Task<ActionResult<long>> Count([FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

    [HttpGet("{id}")]
    Task<ActionResult<TDto>> Get([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [HttpGet]
    Task<ActionResult<IEnumerable<TDto>>> GetAll([FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [HttpGet("FindOne")]
    Task<ActionResult<TDto>> FindOne([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [HttpGet("FindMany")]
    Task<ActionResult<IEnumerable<TDto>>> FindMany([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [HttpGet("Query")]
    Task<ActionResult<XQueryResult<TDto>>> Query([FromQuery] XQuery query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// NonAction keeps this out of routing; it stays callable from server code only.
    /// </summary>
    [NonAction]
    Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default);
}
