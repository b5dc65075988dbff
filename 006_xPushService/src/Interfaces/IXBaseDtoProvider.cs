/*
 * Declares the DTO-level provider contract: writes that take a connectionId for the push, read and
 * query methods with soft-delete, include and order options, and SendPush. THub must derive
 * XBaseDtoHub for the same entity, DTO and key, which ties the hub context to the DTO type carried
 * in pushes.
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

namespace xPushService.Interfaces
{
	public interface IXBaseDtoProvider<TEntity, TDto, TKey, THub>
		where TEntity : XBaseEntity<TKey>
		where TDto : XBaseEntityDto<TKey>
		where THub : XBaseDtoHub<TEntity, TDto, TKey>
	{
		IHubContext<THub> Hub { get; }
		xIdentityService.Interfaces.IXIdentityProvider IdentityProvider { get; }
		XDataServiceConfiguration DataConfiguration { get; }
		/// <summary>
		/// The repository service is exposed here under the name Service, where XBaseProvider names
		/// it RepositoryService.
		/// </summary>
		IXBaseRepositoryService<TEntity, TDto, TKey> Service { get; }

		/// <summary>
		/// connectionId names a connection the resulting push can leave out, as XBaseProvider does
		/// through AllExcept; null addresses all clients.
		/// </summary>
		Task<TDto> AddAsync(TDto item, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default);
		Task<TDto> UpdateAsync(TKey id, TDto item, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default);
		/// <summary>
		/// softDelete defaults to true, so a caller must pass false to request a hard removal from
		/// the repository.
		/// </summary>
		Task<TDto> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default);
	
		/// <summary>
		/// ignoreSoftDeleteds defaults to true on every read method of this interface.
		/// </summary>
		Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

		Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default);

		Task<TDto> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
		Task<IEnumerable<TDto>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
		/// <summary>
		/// Unlike GetAllAsync, returns IAsyncEnumerable, so callers consume it with await foreach
		/// instead of awaiting one collection.
		/// </summary>
		IAsyncEnumerable<TDto> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

		Task<TDto> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
		Task<IEnumerable<TDto>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);

		/// <summary>
		/// predicate is optional here, unlike FindOneAsync and FindManyAsync where it is required.
		/// </summary>
		Task<XQueryResult<TDto>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default);
	
		/// <summary>
		/// action and payLoad are plain strings; in XBaseProvider only the seven
		/// XBaseEntityHubAction names are sent.
		/// </summary>
		Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default);
	}
}
