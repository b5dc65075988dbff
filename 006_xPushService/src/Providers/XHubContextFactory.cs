/*
 * Resolves SignalR hub contexts from the service provider, so code outside a hub can reach that
 * hub's clients.
 */
using System;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using xPushService.Interfaces;

namespace xPushService.Providers
{
    public class XHubContextFactory : IXHubContextFactory
    {
        private readonly IServiceProvider services;

        public XHubContextFactory(IServiceProvider services)
        {
            this.services = services;
        }

        public IHubContext<THub> Create<THub>() where THub : Hub
        {
            // GetRequiredService throws when no context for THub is registered.
            var hubContext = services.GetRequiredService<IHubContext<THub>>();

            return hubContext;
        }
    }
}
