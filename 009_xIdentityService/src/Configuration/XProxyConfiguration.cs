/*
 * Settings for a proxy: a host, switches for SSL checks, redirects and logging, and a set of route
 * descriptors, each with an authorization flag and sets of allowed scopes and roles.
 */
using System.Collections.Generic;

using xModels.Base;

namespace xIdentityService.Configuration
{
    public class XProxyConfiguration
    {
        public string Host  { get; set; }

        public string XPoweredValue { get; set; }

        public bool DisableSSLCheck { get; set; }

        public bool AllowAutoRedirect { get; set; }

        public bool EnableLogging { get; set; }

        /// <summary>
        /// Whether two descriptors count as duplicates in this set depends on the equality
        /// XBaseDescriptor defines, since XProxyRouteDescriptor adds none of its own.
        /// </summary>
        public HashSet<XProxyRouteDescriptor> Routes { get; set; }
    }

    public class XProxyRouteDescriptor : XBaseDescriptor
    {
        public string Route { get; set; }
        public bool EnableAuthorization { get; set; }
        public HashSet<string> AllowedScopes { get; set; }
        public HashSet<string> AllowedRoles { get; set; }
        public bool EnableXPoweredByAthorization { get; set; } = false;
    }
}
