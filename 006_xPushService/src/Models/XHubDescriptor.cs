/*
 * Pairs a hub route with its hub type; XPushServiceHelper stores these.
 */
using System;

namespace xPushService.Models
{
    public class XHubDescriptor
    {
        public string Route { get; set; }
        public Type Hub { get; set; }
    }
}
