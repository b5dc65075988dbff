/*
 * Declares a generic contract for reading and changing TEntity records while handing results out
 * as TDto objects. Reads take filters, ordering and include builders written against the entity's
 * IQueryable, so callers shape queries in entity terms but receive DTOs. Writes carry optional
 * user claims and a hub connection id next to the item, and every method accepts a cancellation
 * token.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using xModels.Base;
using xModels.Dtos;
using xIdentityModels.Models;
using System.Linq;
using xPushService.Base;

namespace xPushService.Interfaces;

/// <summary>
/// This interface provides the functionality of data and connection management for DTO entities. It shouldn't be used alone. Only for implement powered servicesin this Enterprise Template.
/// </summary>
/// <typeparam name="TEntity"></typeparam>
/// <typeparam name="TDto"></typeparam>
/// <typeparam name="TKey"></typeparam>
/// <typeparam name="THub"></typeparam>
public interface IXBaseProvided<TEntity, TDto, TKey, THub>
    where TEntity : XBaseEntity<TKey>
    where TDto : XBaseEntityDto<TKey>
    where THub : XBaseDtoHub<TEntity, TDto, TKey>
{
    /// <summary>
    /// Loads one item by key; includeBuilder, when given, receives the entity query and returns it
    /// with a chain of Include calls for related data.
    /// </summary>
    Task<TDto> Get(TKey id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all items; orderBuilder wraps the query in OrderBy or ThenBy calls, and both
    /// builders default to null.
    /// </summary>
    Task<IEnumerable<TDto>> GetAll(Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The predicate is an expression tree rather than a delegate, so a LINQ provider can translate
    /// it instead of running it in memory.
    /// </summary>
    Task<TDto> FindOne(Expression<Func<TEntity, bool>> predicate, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    Task<IEnumerable<TDto>> FindMany(Expression<Func<TEntity, bool>> predicate, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Combines the paging or filtering carried by XQuery with an optional predicate and wraps the
    /// page in XQueryResult.
    /// </summary>
    Task<XQueryResult<TDto>> Query(XQuery query, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same shape as Query, with the caller's claims passed ahead of the predicate.
    /// </summary>
    Task<XQueryResult<TDto>> QueryOwned(XQuery query, XUserClaimsInfoDto userInfo = null, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    Task<TDto> Add(TDto item, XUserClaimsInfoDto userInfo = null, string connectionId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The key travels apart from the DTO, so the target row is named by id rather than read from
    /// the body.
    /// </summary>
    Task<TDto> Update(TKey id, TDto item, XUserClaimsInfoDto userInfo = null, string connectionId = null, CancellationToken cancellationToken = default);

    Task<TDto> Remove(TKey id, XUserClaimsInfoDto userInfo = null, string connectionId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an int count, with no filter or soft-delete switch.
    /// </summary>
    Task<int> Count(CancellationToken cancellationToken = default);

    Task<bool> IsExists(TKey id, CancellationToken cancellationToken = default);
}
