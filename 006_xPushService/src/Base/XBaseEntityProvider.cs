/*
 * Wraps a repository so that writes also notify SignalR clients through an injected hub context.
 * AddAsync, UpdateAsync and RemoveAsync first call the matching repository method. When the
 * returned entity passes IsNullOrDefault, they push it under the Add, Update or Delete action name
 * via SendPush. Read methods pass straight through to the repository and send nothing. SendPush is
 * public, so callers can push any of the seven known actions themselves, and a given connectionId
 * keeps that client from receiving its own change.
 */
using Microsoft.AspNetCore.SignalR;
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
using xIdentityService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Constants;
using xPushService.Interfaces;

namespace xPushService.Base
{
    /// <summary>
    /// THub must be an XBaseEntityHub over the same TEntity and TKey, which ties the injected
    /// IHubContext to the hub that clients connect to for this entity type.
    /// </summary>
    public abstract class XBaseEntityProvider<TEntity, TKey, THub> : IXBaseEntityProvider<TEntity, TKey, THub>
        where TEntity : XBaseEntity<TKey>
        where THub : XBaseEntityHub<TEntity, TKey>
    {
        #region -- Public Properties --

        public IHubContext<THub> Hub { get; }
        public IXIdentityProvider IdentityProvider { get; }
        public IXBaseRepository<TEntity, TKey> Repository { get; }
        public XDataServiceConfiguration DataConfiguration { get; }

        #endregion -- Public Properties --

        #region -- Ctor --

        /// <summary>
        /// IdentityProvider is optional and defaults to null, so derived providers that read it
        /// must handle that case.
        /// </summary>
        protected XBaseEntityProvider(IHubContext<THub> hub, IXBaseRepository<TEntity, TKey> repository,
                                      XDataServiceConfiguration dataConfiguration,
                                      IXIdentityProvider identityProvider = null)
        {
            this.Hub = hub;
            this.Repository = repository;
            this.IdentityProvider = identityProvider;
            this.DataConfiguration = dataConfiguration;
        }

        #endregion -- Ctor --

        #region -- Public Virtual Methods --

        public virtual async Task<TEntity> AddAsync(TEntity item, bool saveChanges = true,
                                                    string connectionId = null, CancellationToken cancellationToken = default)
        {
            TEntity entity = await this.Repository.AddAsync(item, saveChanges, cancellationToken);
            // When the repository returns null or default, no push is sent and that value is still
            // returned to the caller.
            bool isValid = !entity.IsNullOrDefault();
            if (isValid)
                await this.SendPush(XBaseEntityHubAction.Add.GetStringValue(),
                                    entity.ToJSON(), connectionId, cancellationToken);
            return entity;
        }

        public virtual async Task<TEntity> UpdateAsync(TKey id, TEntity item, bool saveChanges = true,
                                                       string connectionId = null, CancellationToken cancellationToken = default)
        {
            // As with AddAsync, clients are notified only when the repository returns a
            // non-default entity, and the payload is that returned entity rather than the incoming
            // item.
            TEntity entity = await this.Repository.UpdateAsync(id, item, saveChanges, cancellationToken);
            bool isValid = !entity.IsNullOrDefault();
            if (isValid)
                await this.SendPush(XBaseEntityHubAction.Update.GetStringValue(),
                                    entity.ToJSON(), connectionId, cancellationToken);
            return entity;
        }

        public virtual async Task<TEntity> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true,
                                                       string connectionId = null, CancellationToken cancellationToken = default)
        {
            // Soft and hard deletes are both announced with the same Delete action, so the action
            // name alone does not tell receivers which kind took place.
            TEntity entity = await this.Repository.RemoveAsync(id, softDelete, saveChanges, cancellationToken);
            bool isValid = !entity.IsNullOrDefault();
            if (isValid)
                await this.SendPush(XBaseEntityHubAction.Delete.GetStringValue(),
                                    entity.ToJSON(), connectionId, cancellationToken);
            return entity;
        }

        /// <summary>
        /// This method and the read methods after it only forward their arguments to the repository
        /// and send no push. ignoreSoftDeleteds defaults to true in each.
        /// </summary>
        public virtual Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            return this.Repository.CountAsync(ignoreSoftDeleteds, cancellationToken);
        }

        public virtual Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true,
                                                CancellationToken cancellationToken = default)
        {
            return this.Repository.IsExistsAsync(id, ignoreSoftDeleteds, cancellationToken);
        }

        public virtual Task<TEntity> GetAsync(TKey id, bool ignoreSoftDeleteds = true,
                                              Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null,
                                              CancellationToken cancellationToken = default)
        {
            return this.Repository.GetAsync(id, ignoreSoftDeleteds, includeBuilder, cancellationToken);
        }

        public virtual Task<IEnumerable<TEntity>> GetAllAsync(bool ignoreSoftDeleteds = true,
                                                              Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null,
                                                              Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null,
                                                              CancellationToken cancellationToken = default)
        {
            return this.Repository.GetAllAsync(ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);
        }

        public virtual Task<TEntity> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true,
                                                  Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null,
                                                  CancellationToken cancellationToken = default)
        {
            return this.Repository.FindOneAsync(predicate, ignoreSoftDeleteds, includeBuilder, cancellationToken);
        }

        public virtual Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true,
                                                                Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null,
                                                                Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null,
                                                                CancellationToken cancellationToken = default)
        {
            return this.Repository.FindManyAsync(predicate, ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);
        }

        public virtual Task<XQueryResult<TEntity>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true,
                                                              Expression<Func<TEntity, bool>> predicate = null,
                                                              Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null,
                                                              Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null,
                                                              CancellationToken cancellationToken = default)
        {
            return this.Repository.QueryAsync(query, ignoreSoftDeleteds, predicate, orderBuilder, includeBuilder, cancellationToken);
        }

        #endregion -- Public Virtual Methods --

        #region -- Public Methods --

        /// <summary>
        /// Sends action and payLoad to SignalR clients, followed by connectionId, which is null
        /// when no client is to be excluded.
        /// </summary>
        public async Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default)
        {
            // Only these seven action names may be pushed. The list is rebuilt on every call, and
            // any other name makes the method return without sending.
            List<string> actions = new List<string>()
            {
                XBaseEntityHubAction.Add.GetStringValue(),
                XBaseEntityHubAction.Update.GetStringValue(),
                XBaseEntityHubAction.Delete.GetStringValue(),
                XBaseEntityHubAction.AddMany.GetStringValue(),
                XBaseEntityHubAction.DeleteMany.GetStringValue(),
                XBaseEntityHubAction.UpdateMany.GetStringValue(),
                XBaseEntityHubAction.AddOrUpdate.GetStringValue()
            };

            // All four checks must pass: a hub context, a non-empty action, a non-empty payload
            // and a known action. For example, the Add action with an empty payload is dropped
            // silently, with no error.
            bool isValid = !this.Hub.IsNull() && !action.IsNullOrEmpty()
                        && !payLoad.IsNullOrEmpty() && actions.Contains(action);
            if (!isValid) return;

            // With no connectionId, every client receives the push, including the one that caused
            // the change. With one, only that connection is left out. For example, RemoveAsync
            // given a caller's connection id reaches every other connection but not the caller.
            IClientProxy clients = this.Hub.Clients.All;
            if (!connectionId.IsNullOrEmpty())
                clients = this.Hub.Clients.AllExcept(connectionId);

            // The third argument repeats connectionId so receivers know the source connection. The
            // hub's relay methods send the same three values, so clients can handle both kinds of
            // message with one handler.
            await clients.SendAsync(action, payLoad, connectionId, cancellationToken);
        }

        #endregion -- Public Methods --
    }
}
