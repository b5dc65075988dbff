/*
 * Relays entity changes between SignalR clients: each public hub method takes one DTO or a
 * collection of DTOs from the calling client, turns it into JSON and broadcasts it to all other
 * connected clients. The client method name comes from an XBaseEntityHubAction value. The methods
 * keep no state; each reads the caller's connection id from the hub context, sends nothing if it
 * is missing, and passes it along so receivers can see who made the change.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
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
    /// Concrete hubs derive from this with their own types; the constraints make the entity and the
    /// DTO share the same key type TKey.
    /// </summary>
    public abstract class XBaseDtoHub<TEntity,TDto, TKey> : XBaseHub, IXBaseDtoHub<TEntity,TDto, TKey>
        where TEntity : XBaseEntity<TKey> 
        where TDto : XBaseEntityDto<TKey>
    {
        /// <summary>
        /// Only forwards the logger to XBaseHub; this class adds no fields of its own.
        /// </summary>
        protected XBaseDtoHub(ILogger<XBaseHub> logger) : base(logger)
        {
        }

        /// <summary>
        /// The caller never gets its own change echoed back, because AllExcept leaves out its
        /// connection.
        /// </summary>
        public async Task Add(TDto item, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            // Without a connection id there is no caller to exclude or report, so the method
            // returns without sending anything.
            if (!currentConnectionId.IsNullOrEmpty())
            {
                // Receivers get two arguments, the JSON text and the sender's id: an Add from
                // connection "abc" reaches every client but "abc" as ("{...}", "abc"). The token
                // goes to SendAsync itself and is not sent to clients.
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                   XBaseEntityHubAction.Add.GetStringValue(),
                   item.ToJSON(true),
                   currentConnectionId,
                   cancellationToken);
            }
                    
        }

        /// <summary>
        /// Same flow as Add; only the client method name differs.
        /// </summary>
        public async Task AddOrUpdate(TDto item, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            if (!currentConnectionId.IsNullOrEmpty())
            {
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                        XBaseEntityHubAction.AddOrUpdate.GetStringValue(),
                        item.ToJSON(true),
                        currentConnectionId,
                        cancellationToken);
            }
        }

        /// <summary>
        /// The whole collection becomes one JSON value sent in a single message, not one message
        /// per item.
        /// </summary>
        public async Task AddMany(IEnumerable<TDto> items, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            if (!currentConnectionId.IsNullOrEmpty())
            {
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                   XBaseEntityHubAction.AddMany.GetStringValue(),
                   items.ToJSON(true),
                   currentConnectionId,
                   cancellationToken);
            }
        }

        /// <summary>
        /// Same single-item flow as Add, under the Delete action name.
        /// </summary>
        public async Task Delete(TDto item, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            if (!currentConnectionId.IsNullOrEmpty())
            {
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                   XBaseEntityHubAction.Delete.GetStringValue(),
                   item.ToJSON(true),
                   currentConnectionId,
                   cancellationToken);
            }
        }

        /// <summary>
        /// Batch form of Delete, sent as one message like AddMany.
        /// </summary>
        public async Task DeleteMany(IEnumerable<TDto> items, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            if (!currentConnectionId.IsNullOrEmpty())
            {
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                   XBaseEntityHubAction.DeleteMany.GetStringValue(),
                   items.ToJSON(true),
                   currentConnectionId,
                   cancellationToken);
            }
        }

        /// <summary>
        /// Same single-item flow as Add, under the Update action name.
        /// </summary>
        public async Task Update(TDto item, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            if (!currentConnectionId.IsNullOrEmpty())
            {
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                    XBaseEntityHubAction.Update.GetStringValue(),
                    item.ToJSON(true),
                    currentConnectionId,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Batch form of Update, sent as one message like AddMany.
        /// </summary>
        public async Task UpdateMany(IEnumerable<TDto> items, CancellationToken cancellationToken)
        {
            string currentConnectionId = this.Context.ConnectionId;

            if (!currentConnectionId.IsNullOrEmpty())
            {
                await this.Clients.AllExcept(currentConnectionId).SendAsync(
                    XBaseEntityHubAction.UpdateMany.GetStringValue(),
                    items.ToJSON(true),
                    currentConnectionId,
                    cancellationToken);
            }

        }
    }
}
