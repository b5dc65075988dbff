/*
 * Base SignalR hub that tells other clients when a connection opens or closes, and lets a client
 * broadcast any named action to everyone else. Each message carries the caller's connection id and
 * excludes the caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using xCommons.Extensions;
using xPushService.Constants;
using xPushService.Interfaces;

namespace xPushService.Base
{
    public abstract class XBaseHub : Hub, IXBaseHub
    {
        protected readonly ILogger<XBaseHub> logger;

        public XBaseHub(ILogger<XBaseHub> logger)
        {
            this.logger = logger;
        }

        public override async Task OnConnectedAsync()
        {
            // The NewConnection notice goes out before base.OnConnectedAsync runs, and the new
            // client itself is left out.
            var connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId)
                             .SendAsync(XBaseHubAction.NewConnection.GetStringValue(), connectionId);

            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            string connectionId = this.Context.ConnectionId;
            if (!connectionId.IsNullOrEmpty())
                await Clients.AllExcept(connectionId)
                             .SendAsync(XBaseHubAction.ConnectionClosed.GetStringValue(), connectionId);

            await base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Unlike SendPush in the provider, actionName is not checked against a list, so any name
        /// is relayed as given, together with the payload and the caller's id.
        /// </summary>
        public async Task SendCustomAction(string actionName, string payLoad, CancellationToken cancellationToken)
        {
            string connectionId = this.Context.ConnectionId;
            await Clients.AllExcept(connectionId).SendAsync(actionName, payLoad, connectionId, cancellationToken);
        }
    }
}
