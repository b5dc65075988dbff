/*
 * Describes an ASP.NET Core controller surface that moves TEntity objects directly over HTTP and
 * exposes an entity provider bound to the hub type THub. Writes accept saveChanges, Remove also
 * softDelete, and reads accept ignoreSoftDeleteds plus opt-in flags named after the controller's
 * default order and include builders. SendPush carries NonAction, so MVC never routes a request to
 * it and only server code can call it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Configuration;
using xDataService.Interfaces;
using xIdentityService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Base;

namespace xPushService.Interfaces;

/// <summary>
/// This interface provides the functionality of data and connection management for get and receive push updates. It shouldn't be used alone. Only for implement controller services in this Enterprise Template.
/// </summary>
/// <typeparam name="TEntity"></typeparam>
/// <typeparam name="TKey"></typeparam>
/// <typeparam name="THub"></typeparam>
public interface IXBaseRepositoryProviderController<TEntity, TKey, THub>
    where TEntity : XBaseEntity<TKey>
    where THub : XBaseEntityHub<TEntity, TKey>
{
    /// <summary>
    /// Service provider that assists the data services for the items repository.
    /// </summary>
    public IXBaseEntityProvider<TEntity, TKey, THub> Provider { get; }

    /// <summary>
    /// Paired with the useDefaultOrders query flag on GetAll, FindMany and Query, which defaults to
    /// false.
    /// </summary>
    Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }

    /// <summary>
    /// Paired with useDefaultIncludes on Get, GetAll, FindOne, FindMany and Query, also false by
    /// default.
    /// </summary>
    Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

    /// <summary>
    /// POST to the controller's base route binds the body to TEntity; saveChanges comes from the
    /// query string and defaults to true, as in POST ...?saveChanges=false.
    /// </summary>
    [HttpPost]
    Task<ActionResult<TEntity>> Add([FromBody] TEntity item, [FromQuery] bool saveChanges = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// The key comes from the route and the entity from the body, so the two are bound separately.
    /// </summary>
    [HttpPut("{id}")]
    Task<ActionResult<TEntity>> Update([FromRoute] TKey id, [FromBody] TEntity item, [FromQuery] bool saveChanges = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both softDelete and saveChanges default to true when the query string omits them.
    /// </summary>
    [HttpDelete("{id}")]
    Task<ActionResult<TEntity>> Remove([FromRoute] TKey id, [FromQuery] bool softDelete = true, [FromQuery] bool saveChanges = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// The [action] token is replaced by the method name, so a check for key 5 is GET
    /// .../5/IsExists.
    /// </summary>
    [HttpGet("{id}/[action]")]
    Task<ActionResult<bool>> IsExists([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

    [HttpGet("Count")]
    Task<ActionResult<long>> Count([FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// ASP.NET Core routing ranks literal segments above parameters, so GET .../Count reaches Count
    /// rather than this action with id "Count".
    /// </summary>
    [HttpGet("{id}")]
    Task<ActionResult<TEntity>> Get([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [HttpGet]
    Task<ActionResult<IEnumerable<TEntity>>> GetAll([FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The literal FindOne template likewise wins over {id} for GET .../FindOne.
    /// </summary>
    [HttpGet("FindOne")]
    Task<ActionResult<TEntity>> FindOne([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [HttpGet("FindMany")]
    Task<ActionResult<IEnumerable<TEntity>>> FindMany([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// XQuery is a complex type bound from the query string, so each of its properties is read from
    /// a query key of the same name.
    /// </summary>
    [HttpGet("Query")]
    Task<ActionResult<XQueryResult<TEntity>>> Query([FromQuery] XQuery query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);

    [NonAction]
    Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default);
}
