/*
 * Relays entity change notices between SignalR clients. A client invokes one of the seven methods
 * with an entity or a list of entities, and the hub forwards it to every other connected client
 * without storing anything. Each method reads the caller's connection id from the hub context and
 * skips the send when IsNullOrEmpty reports that id as null or empty. Otherwise it sends the
 * action name, the ToJSON string and the caller's id. Connection open and close notices come from
 * the XBaseHub base class.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using xCommons.Extensions;
using xModels.Base;
using xPushService.Constants;
using xPushService.Interfaces;

namespace xPushService.Base
{
    /// <summary>
    /// TEntity must derive from XBaseEntity&lt;TKey&gt;. XBaseEntityProvider requires its hub type
    /// to be this class over the same TEntity and TKey, so a provider and its hub agree on entity
    /// and key types.
    /// </summary>
    public abstract class XBaseEntityHub<TEntity, TKey> : XBaseHub, IXBaseEntityHub<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        #region -- Ctor --

        /// <summary>
        /// The logger is typed for XBaseHub and passed to that base constructor, which keeps it in
        /// the protected logger field.
        /// </summary>
        protected XBaseEntityHub(ILogger<XBaseHub> logger) : base(logger)
        {
        }

        #endregion -- Ctor --

        #region -- Public Methods --

        /// <summary>
        /// Clients receive three values under the Add action name: the entity as a ToJSON string,
        /// then the sender's connection id, which tells them where the change came from. AllExcept
        /// keeps the caller from receiving its own change.
        /// </summary>
        public async Task Add(TEntity entity, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.Add.GetStringValue(),
                                                                entity.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        /// <summary>
        /// Uses the AddOrUpdate action name. It is one of the seven names
        /// XBaseEntityProvider.SendPush accepts, so receivers can handle relayed and provider-sent
        /// messages alike.
        /// </summary>
        public async Task AddOrUpdate(TEntity entity, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.AddOrUpdate.GetStringValue(),
                                                                entity.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        /// <summary>
        /// The whole list is serialized as one ToJSON payload and sent as a single message, so
        /// receivers get one AddMany event rather than one per entity.
        /// </summary>
        public async Task AddMany(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.AddMany.GetStringValue(),
                                                                entities.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        public async Task Delete(TEntity entity, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.Delete.GetStringValue(),
                                                                entity.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        public async Task DeleteMany(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.DeleteMany.GetStringValue(),
                                                                entities.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        public async Task Update(TEntity entity, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.Update.GetStringValue(),
                                                                entity.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        public async Task UpdateMany(IEnumerable<TEntity> entities, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId).SendAsync(XBaseEntityHubAction.UpdateMany.GetStringValue(),
                                                                entities.ToJSON(),
                                                                connectionId, cancellationToken);
        }

        #endregion -- Public Methods --
    }
}
