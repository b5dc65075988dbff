/*
 * Configuration section names; XDIHelperExtension binds XIdentityServiceConfiguration from
 * IDENTITY_SERVICE_NODE_NAME.
 */
namespace xIdentityService.Constants
{
    public struct ConfigurationNodeNames
    {
        public const string XPROXY_CONFIGURATION_NODE_NAME = "ProxyConfiguration";
        public const string IDENTITY_SERVICE_NODE_NAME = "IdentityServiceConfiguration";
    }
}
