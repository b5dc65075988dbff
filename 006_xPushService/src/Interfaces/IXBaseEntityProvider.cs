/*
 * Declares the entity-level provider contract: the same write, read, query and push methods as the
 * DTO provider, but taking and returning TEntity and backed by an IXBaseRepository instead of a
 * repository service. THub must derive XBaseEntityHub for the same entity and key, the hub type
 * that XBaseProvider's Hub context also uses.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Configuration;
using xDataService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Base;
using xPushService.Constants;

namespace xPushService.Interfaces
{
	public interface IXBaseEntityProvider<TEntity, TKey, THub>
		where TEntity : XBaseEntity<TKey>
		where THub : XBaseEntityHub<TEntity, TKey>
	{
		IHubContext<THub> Hub { get; }
		xIdentityService.Interfaces.IXIdentityProvider IdentityProvider { get; }
		/// <summary>
		/// Typed by entity and key only, with no DTO parameter, so its results come out as
		/// entities.
		/// </summary>
		IXBaseRepository<TEntity, TKey> Repository { get; }
		XDataServiceConfiguration DataConfiguration { get; }

		/// <summary>
		/// Writes return the stored entity; connectionId lets the matching push skip the calling
		/// connection.
		/// </summary>
		Task<TEntity> AddAsync(TEntity item, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default);
		Task<TEntity> UpdateAsync(TKey id, TEntity item, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default);
		/// <summary>
		/// softDelete and saveChanges both default to true, so a plain call asks for a saved soft
		/// removal.
		/// </summary>
		Task<TEntity> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default);

		Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

		Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

		Task<TEntity> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
		/// <summary>
		/// Has no async-enumerable variant, unlike the DTO provider.
		/// </summary>
		Task<IEnumerable<TEntity>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

		Task<TEntity> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
		Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

		/// <summary>
		/// Wraps entities in XQueryResult; predicate is optional here, though FindOneAsync and
		/// FindManyAsync require one.
		/// </summary>
		Task<XQueryResult<TEntity>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

		/// <summary>
		/// Same signature as the DTO provider's SendPush, so the payload is a string the caller has
		/// already serialized.
		/// </summary>
		Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default);
	}
}
