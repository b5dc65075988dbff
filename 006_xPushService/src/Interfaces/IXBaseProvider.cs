using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Configuration;
using xDataService.Interfaces;
using xIdentityService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Base;
using System.Linq;

namespace xPushService.Interfaces;

/// <summary>
/// This interface provides the functionality of data and connection management for DTO entities. It shouldn't be used alone. Only for implement powered services in this Enterprise Template.
/// </summary>
/// <typeparam name="TEntity"></typeparam>
/// <typeparam name="TDto"></typeparam>
/// <typeparam name="TKey"></typeparam>
public interface IXBaseProvider<TEntity, TDto, TKey>
    where TEntity : XBaseEntity<TKey>
    where TDto : XBaseEntityDto<TKey>
{
    /// <summary>
    /// Identity service that provides user identity and claims of the current HTTP request with available data services.
    /// </summary>
    public IXIdentityProvider IdentityProvider { get; }

    /// <summary>
    /// Database service that provides initializing options and connectors to create execution plans.
    /// </summary>
    public XDataServiceConfiguration DataConfiguration { get; }

    /// <summary>
    /// Preconfigured hub context that provides connection hub.
    /// </summary>
    public IHubContext<XBaseEntityHub<TEntity, TKey>> Hub { get; }

    /// <summary>
    /// Repository service that provides data access and execution plan management.
    /// </summary>
    public IXBaseRepositoryService<TEntity, TDto, TKey> RepositoryService { get; }

    /// <summary>
    /// Adds an entity item to then push the changes to all connected devices.
    /// </summary>
    /// <param name="item"></param>
    /// <param name="saveChanges"></param>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<TDto> AddAsync(TDto item, bool saveChanges = true, string connectionId = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an entity item to then push the changes to all connected devices.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="item"></param>
    /// <param name="saveChanges"></param>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<TDto> UpdateAsync(TKey id, TDto item, bool saveChanges = true, string connectionId = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an entity item to then push the changes to all connected devices.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="softDelete"></param>
    /// <param name="saveChanges"></param>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<TDto> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, string connectionId = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the number of registered entity items.
    /// </summary>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if an entity item had been registered by its ID key.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an item by its ID key.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="includeBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<TDto> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an items collection filtered by ordering and including builders.
    /// </summary>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="orderBuilder"></param>
    /// <param name="includeBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<IEnumerable<TDto>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an entity item filtered by expression and including builder. Returns the first item's filter pass.
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="includeBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<TDto> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an filtered items collection by expression, ordering and including builders.
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="orderBuilder"></param>
    /// <param name="includeBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<IEnumerable<TDto>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an query result of filtered items collection by query, filter expression, ordering and including builders. It returns an information result of the filtered items collection and the query itself.
    /// </summary>
    /// <param name="query"></param>
    /// <param name="ignoreSoftDeleteds"></param>
    /// <param name="predicate"></param>
    /// <param name="orderBuilder"></param>
    /// <param name="includeBuilder"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<XQueryResult<TDto>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a push of changes from a controller service.
    /// </summary>
    /// <param name="action"></param>
    /// <param name="payLoad"></param>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    Task SendPush(string action, string payLoad, string connectionId = default, CancellationToken cancellationToken = default);
}
