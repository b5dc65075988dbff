/*
 * Resolves an IHubContext for any SignalR Hub type per call.
 */
using Microsoft.AspNetCore.SignalR;

namespace xPushService.Interfaces;

public interface IXHubContextFactory
{
    IHubContext<THub> Create<THub>() where THub : Hub;
}
