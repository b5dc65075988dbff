/*
 * Named constants for the proxy's HTTP client and two header-related keys.
 */
namespace xIdentityService.Constants
{
    public struct XProxyConstants
    {
        public const string XPROXY_HTTP_CLIENT = "XProxyHttpClient";
        public const string XPROXY_FORWARD_HEADER = "xForwardHeader";
        public const string XPROXY_ACCEPTED_HEADERS = "xAcceptedHeaders";
    }
}
