/*
 * Wraps a repository service so that writes are broadcast over SignalR. Add, update and remove
 * call the service first, and when it returns a DTO, they serialize that DTO to JSON and push it
 * to hub clients under the matching action name. Count, exists, get, list, find, query and
 * streaming calls pass straight through to the service and push nothing. SendPush drops any action
 * outside a fixed list and leaves out the calling connection when one is given. The four
 * properties are set once by the constructor and shared by every method.
 */
using xModels.Base;

using xPushService.Constants;
using xPushService.Interfaces;

using xIdentityService.Interfaces;

using xDataService.Interfaces;
using xDataService.Configuration;

using xModels.Dtos;

using xCommons.Extensions;

using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Collections.Generic;

using System.Linq.Expressions;

using System.Runtime.CompilerServices;

namespace xPushService.Base
{

    /// <summary>
    /// The constraints tie the entity, DTO, key and hub types together, so the hub and the service
    /// always handle the same entity and DTO pair.
    /// </summary>
    public abstract 
    class XBaseDtoProvider<TEntity, TDto, TKey, THub> : IXBaseDtoProvider<TEntity, TDto, TKey, THub>
    where TEntity : XBaseEntity<TKey>
    where TDto : XBaseEntityDto<TKey>
    where THub : XBaseDtoHub<TEntity, TDto, TKey>
    {
        #region Properties

        public IHubContext<THub> Hub { get; }

        /// <summary>
        /// The constructor defaults this to null, so it may be null.
        /// </summary>
        public IXIdentityProvider IdentityProvider { get; }

        public XDataServiceConfiguration DataConfiguration { get; }

        public IXBaseRepositoryService<TEntity, TDto, TKey> Service { get; }

        #endregion



        #region Constructors

        protected 
        XBaseDtoProvider
        (IHubContext<THub> hub, 
            XDataServiceConfiguration dataConfiguration, 
             IXBaseRepositoryService<TEntity, TDto, TKey> service,
             IXIdentityProvider identityProvider = null)
        {
            // Nothing is checked here; every argument is stored as given.
            Hub = hub; Service = service; IdentityProvider = identityProvider; DataConfiguration = dataConfiguration;
        }

        #endregion



        #region Instance methods

        public virtual async 
        Task<TDto> AddAsync(TDto item, bool saveChanges = true, string connectionId = null, 
            CancellationToken cancellationToken = default)
        {
            var result = await Service.AddAsync(item, saveChanges, cancellationToken);

            // The push depends only on the result. If the service returns nothing, clients get no
            // message.
            bool isValid = !result.IsNullOrDefault();

            if(isValid)
            {
                var payLoad = result.ToJSON(true);
                // The push runs even when saveChanges is false, so clients can learn of an item
                // before it is saved. It is awaited after the service call, so the caller's task
                // finishes only after the broadcast.
                await SendPush(XBaseEntityHubAction.Add.GetStringValue(), payLoad, connectionId, cancellationToken);
            }
            return result;
        }

        public virtual async 
        Task<TDto> UpdateAsync(TKey id, TDto item, bool saveChanges = true, string connectionId = null, 
           CancellationToken cancellationToken = default)
        {
            // The id and the item go to the service separately, and the DTO it returns is what
            // gets broadcast, not the item passed in.
            var result = await Service.UpdateAsync(id, item, saveChanges, cancellationToken);

            bool isValid = !result.IsNullOrDefault();

            if(isValid)
            {
                var payLoad = result.ToJSON(true);
                await SendPush(XBaseEntityHubAction.Update.GetStringValue(), payLoad, connectionId, cancellationToken);
            }

            return result;
        }

        public virtual async 
        Task<TDto> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, string connectionId = null, 
         CancellationToken cancellationToken = default)
        {
            // Soft and hard deletes both go out under the Delete action, so clients cannot tell
            // them apart from the action name.
            var result = await Service.RemoveAsync(id, softDelete, saveChanges, cancellationToken);

            bool isValid = !result.IsNullOrDefault();

            if(isValid)
            {
                // The payload is the DTO the service returned for the removed item.
                var payLoad = result.ToJSON(true);
                await SendPush(XBaseEntityHubAction.Delete.GetStringValue(), payLoad, connectionId, cancellationToken);
            }
            return result;
        }

        public virtual async
        Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            // Read calls add nothing on top of the service and never push.
            var result = await Service.CountAsync(ignoreSoftDeleteds, cancellationToken);
            return result;
        }

        public virtual async
        Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            var result = await Service.IsExistsAsync(id, ignoreSoftDeleteds, cancellationToken);
            return result;
        }

        public virtual async
        Task<TDto> GetAsync(TKey id, bool ignoreSoftDeleteds = true, 
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, 
            CancellationToken cancellationToken = default)
        {
            var result = await Service.GetAsync(id, ignoreSoftDeleteds, includeBuilder, cancellationToken);
            return result;
        }

        public virtual async
        Task<IEnumerable<TDto>> GetAllAsync(bool ignoreSoftDeleteds = true, 
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, 
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, 
            CancellationToken cancellationToken = default)
        {
            var result = await Service.GetAllAsync(ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);
            return result;
        }

        public virtual async
        IAsyncEnumerable<TDto> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true, 
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, 
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, 
            [EnumeratorCancellation]CancellationToken cancellationToken = default)
        {
            // The same token goes to the service stream. Because of [EnumeratorCancellation], a
            // token given through WithCancellation also reaches this method.
            await foreach (var item in Service.GetAllAsAsyncEnumerable(ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken))
            {
                // Cancellation is checked before each item. When it is requested, the stream ends
                // quietly instead of throwing, and items already yielded stay with the caller.
                if (cancellationToken.IsCancellationRequested) yield break;

                yield return item;
            }
        }

        public virtual async
        Task<TDto> FindOneAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, 
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, 
            CancellationToken cancellationToken = default)
        {
            var result = await Service.FindOneAsync(predicate, ignoreSoftDeleteds, includeBuilder, cancellationToken);
            return result;
        }

        public virtual async
        Task<IEnumerable<TDto>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, bool ignoreSoftDeleteds = true, 
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, 
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, 
            CancellationToken cancellationToken = default)
        {
            var result = await Service.FindManyAsync(predicate, ignoreSoftDeleteds, orderBuilder, includeBuilder, cancellationToken);
            return result;
        }

        public virtual async
        Task<XQueryResult<TDto>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, 
            Expression<Func<TEntity, bool>> predicate = null, 
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, 
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, 
            CancellationToken cancellationToken = default)
        {
            // The query, predicate, ordering and includes all reach the service unchanged, and the
            // result comes back as is.
            var result = await Service.QueryAsync(query, ignoreSoftDeleteds, predicate, orderBuilder, includeBuilder, cancellationToken);

            return result;
        }

        /// <summary>
        /// This method is public and not virtual, so subclasses can push other actions, such as
        /// AddMany or AddOrUpdate, with their own payloads.
        /// </summary>
        public async 
        Task SendPush(string action, string payLoad, string connectionId = null, CancellationToken cancellationToken = default)
        {
            // Only these seven action names can be broadcast. The list is built again on every
            // call.
            var actions = new List<string>()
            {
                XBaseEntityHubAction.Add.GetStringValue(),
                XBaseEntityHubAction.Update.GetStringValue(),
                XBaseEntityHubAction.Delete.GetStringValue(),
                XBaseEntityHubAction.AddMany.GetStringValue(),
                XBaseEntityHubAction.DeleteMany.GetStringValue(),
                XBaseEntityHubAction.UpdateMany.GetStringValue(),
                XBaseEntityHubAction.AddOrUpdate.GetStringValue()
            };

            // A missing hub, an empty action, an empty payload or an unknown action makes the
            // method return without sending and without raising an error.
            bool isValid = !Hub.IsNull() && !action.IsNullOrEmpty() && !payLoad.IsNullOrEmpty() && actions.Contains(action);

            if(!isValid) return;

            
            var clients = Hub.Clients.All;
            // With connectionId "abc", every client except "abc" receives the message, so the
            // connection that made the change does not get its own echo. With null or empty, every
            // client receives it.
            if(!connectionId.IsNullOrEmpty()) 
            {
                clients = Hub.Clients.AllExcept(connectionId);
            }

            // Clients get the action as the method name and two arguments: the JSON payload and
            // the originating connection id, which may be null.
            await clients.SendAsync(action, payLoad, connectionId, cancellationToken);

            
        }

        #endregion
    }
}
