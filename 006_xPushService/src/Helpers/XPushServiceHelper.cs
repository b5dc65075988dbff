/*
 * Keeps an in-memory registry of hub types and their routes, with one descriptor per type and per
 * route. AddHub checks and normalizes the route before looking for duplicates, and RemoveHub drops
 * a type's descriptor if there is one. GetHubs hands out the registry list itself, so changes made
 * through it alter the registry.
 */
using Microsoft.AspNetCore.SignalR;
using System.Collections.Generic;
using System.Linq;
using xCommons.Extensions;
using xExceptions.Constants;
using xPushService.Base;
using xPushService.Models;
using static xExceptions.Constants.XException;

namespace xPushService.Helpers
{
    public class XPushServiceHelper
    {
        private List<XHubDescriptor> hubs = new List<XHubDescriptor>();

        public void AddHub<TXHub>(string route)
            where TXHub : XBaseHub
        {
            if (route.IsNullOrEmpty() || route.Trim().IsNullOrEmpty())
            {
                throw InvalidArgs.ToException();
            }

            // Duplicates are found by comparing normalized routes, so two spellings that
            // ToNormalString maps to the same text collide.
            route = route.ToNormalString();

            var routeExists = hubs.Any(hd => hd.Route == route);
            var hubExists = hubs.Any(hd => hd.Hub == typeof(TXHub));

            if (hubExists || routeExists)
            {
                throw Duplicate.ToException();
            }

            hubs.Add(new XHubDescriptor { Route = route, Hub = typeof(TXHub) });
        }

        public void RemoveHub<TXHub>() where TXHub : XBaseHub
        {
            // Removing a type that was never registered does nothing.
            var hubDescriptor = hubs.SingleOrDefault(hd => hd.Hub == typeof(TXHub));

            if (!hubDescriptor.IsNull())
            {
                hubs.Remove(hubDescriptor);
            }
        }

        public int Count()
        {
            return hubs.Count;
        }

        public List<XHubDescriptor> GetHubs()
        {
            return hubs;
        }
    }
}
