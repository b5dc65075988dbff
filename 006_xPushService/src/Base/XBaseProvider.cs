/*
 * Wraps a repository service so that each successful add, update or remove is also pushed over a
 * SignalR hub to connected clients. The three write methods call the repository first and only
 * then call SendPush with an action name and the JSON of the returned DTO, so clients hear of a
 * change only after the repository has produced a result. The read methods forward to the
 * repository unchanged and push nothing. SendPush checks the action against a fixed set of names
 * and can leave out the connection that made the change.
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
using xCommons.Extensions;
using xDataService.Configuration;
using xDataService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Constants;
using xPushService.Interfaces;

namespace xPushService.Base
{
	/// <summary>
	/// Derived types supply the hub context, repository service and configuration through the
	/// constructor; the properties are set once there and never reassigned, and every method reads
	/// them.
	/// </summary>
	public abstract class XBaseProvider<TEntity, TDto, TKey>
		: IXBaseProvider<TEntity, TDto, TKey>
		where TEntity : XBaseEntity<TKey>
		where TDto : XBaseEntityDto<TKey>
	{
		#region [ -------------------- Propeties -------------------- ]

		public xIdentityService.Interfaces.IXIdentityProvider IdentityProvider { get; }

		public XDataServiceConfiguration DataConfiguration { get; }

		/// <summary>
		/// May be null; SendPush checks it and returns without sending, so writes still succeed and
		/// return their result when no hub is given.
		/// </summary>
		public IHubContext<XBaseEntityHub<TEntity, TKey>> Hub { get; }


		/// <summary>
		/// Every write and read method delegates here; the provider adds no filtering of its own.
		/// </summary>
		public IXBaseRepositoryService<TEntity, TDto, TKey> RepositoryService { get; }

		#endregion

		#region [ -------------------- Constructor -------------------- ]

		/// <summary>
		/// hub is the context of the mapped hub that derives XBaseEntityHub for the same entity and
		/// key, for example IHubContext&lt;NoteHub&gt;. identityProvider is optional and may be null.
		/// </summary>
		protected XBaseProvider(IHubContext<XBaseEntityHub<TEntity, TKey>> hub, IXBaseRepositoryService<TEntity, TDto, TKey> repositoryService,
			XDataServiceConfiguration dataConfiguration, xIdentityService.Interfaces.IXIdentityProvider identityProvider = null)
		{
			Hub = hub;
			RepositoryService = repositoryService;
			DataConfiguration = dataConfiguration;
			IdentityProvider = identityProvider;
		}

		#endregion

		#region [ -------------------- CRUD Operations -------------------- ]

		/// <summary>
		/// Pushes the Add action only when IsNullOrDefault reports false for the returned DTO, and
		/// the payload is that returned DTO serialized with ignoreCase true, not the input item.
		/// The push follows the repository call whatever saveChanges is, and connectionId goes to
		/// SendPush so the caller's own connection can be skipped.
		/// </summary>
		public async Task<TDto> AddAsync(TDto item, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default)
		{
			var addedResult = await RepositoryService.AddAsync(item: item, saveChanges: saveChanges, cancellationToken: cancellationToken);
			if (!addedResult.IsNullOrDefault())
				await SendPush(action: XBaseEntityHubAction.Add.GetStringValue(),
									payLoad: addedResult.ToJSON(ignoreCase: true),
									connectionId: connectionId);

			return addedResult;
		}

		/// <summary>
		/// Same flow as AddAsync with the Update action; id and item reach the repository
		/// unchanged.
		/// </summary>
		public async Task<TDto> UpdateAsync(TKey id, TDto item, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default)
		{
			var result = await RepositoryService.UpdateAsync(id: id, item: item, saveChanges: saveChanges, cancellationToken: cancellationToken);
			if (!result.IsNullOrDefault())
				await SendPush(action: XBaseEntityHubAction.Update.GetStringValue(),
									payLoad: result.ToJSON(ignoreCase: true),
									connectionId: connectionId);

			return result;
		}

		/// <summary>
		/// Pushes the Delete action for both soft and hard removal, since softDelete only reaches
		/// the repository; the payload is the DTO the repository returns.
		/// </summary>
		public async Task<TDto> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, string connectionId = null, CancellationToken cancellationToken = default)
		{
			var result = await RepositoryService.RemoveAsync(id: id, softDelete: softDelete, saveChanges: saveChanges, cancellationToken: cancellationToken);
			if (!result.IsNullOrDefault())
				await SendPush(action: XBaseEntityHubAction.Delete.GetStringValue(),
									payLoad: result.ToJSON(ignoreCase: true),
									connectionId: connectionId);

			return result;
		}

		#endregion

		#region [ -------------------- Read Operations -------------------- ]

		/// <summary>
		/// This and the read methods below are straight pass-throughs to RepositoryService and
		/// never call SendPush.
		/// </summary>
		public async Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
			=> await RepositoryService.CountAsync(ignoreSoftDeleteds: ignoreSoftDeleteds, cancellationToken: cancellationToken);

		public async Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
			=> await RepositoryService.IsExistsAsync(id: id, ignoreSoftDeleteds: ignoreSoftDeleteds, cancellationToken: cancellationToken);

		public async Task<TDto> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
			=> await RepositoryService.GetAsync(id: id, ignoreSoftDeleteds: ignoreSoftDeleteds, includeBuilder: includeBuilder, cancellationToken: cancellationToken);

		public async Task<IEnumerable<TDto>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
			=> await RepositoryService.GetAllAsync(ignoreSoftDeleteds: ignoreSoftDeleteds, orderBuilder: orderBuilder, includeBuilder: includeBuilder, cancellationToken: cancellationToken);

		public async Task<TDto> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
			=> await RepositoryService.FindOneAsync(predicate: predicate, ignoreSoftDeleteds: ignoreSoftDeleteds, includeBuilder: includeBuilder, cancellationToken: cancellationToken);

		public async Task<IEnumerable<TDto>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
			=> await RepositoryService.FindManyAsync(predicate: predicate, ignoreSoftDeleteds: ignoreSoftDeleteds, orderBuilder: orderBuilder, includeBuilder: includeBuilder, cancellationToken: cancellationToken);

		public async Task<XQueryResult<TDto>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
			=> await RepositoryService.QueryAsync(query: query, ignoreSoftDeleteds: ignoreSoftDeleteds, predicate: predicate, orderBuilder: orderBuilder, includeBuilder: includeBuilder, cancellationToken: cancellationToken);

		#endregion

		#region [ -------------------- Push Operations -------------------- ]

		/// <summary>
		/// Clients receive a call to the method named by action with two arguments, payLoad and
		/// connectionId, so a client handler must accept both even when connectionId is null.
		/// </summary>
		public async Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default)
		{
			// The seven string values of XBaseEntityHubAction; any other action string, including
			// a custom one, is dropped silently by the check below.
			var actions = new List<string>()
			{
				XBaseEntityHubAction.Add.GetStringValue(),
				XBaseEntityHubAction.Update.GetStringValue(),
				XBaseEntityHubAction.Delete.GetStringValue(),
				XBaseEntityHubAction.AddMany.GetStringValue(),
				XBaseEntityHubAction.DeleteMany.GetStringValue(),
				XBaseEntityHubAction.UpdateMany.GetStringValue(),
				XBaseEntityHubAction.AddOrUpdate.GetStringValue(),
			};
			var isValid = !Hub.IsNull() && !action.IsNullOrEmpty() && actions.Contains(action);

			if (!isValid)
				return;

			var clients = Hub.Clients.All;
			// A non-empty connectionId switches from all clients to all but that connection, so
			// the client that made the change does not get its own echo; null or empty sends to
			// everyone.
			if (!connectionId.IsNullOrEmpty())
				clients = Hub.Clients.AllExcept(connectionId);

			// Send failures are swallowed, so the write methods still return their result when the
			// push fails.
			try
			{
				await clients.SendAsync(action, payLoad, connectionId, cancellationToken);
			}
			catch {}
			
		}

		#endregion
	}
}
