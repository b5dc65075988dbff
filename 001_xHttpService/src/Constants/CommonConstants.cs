/*
 * Names the configuration section that holds the HTTP service settings, and lists HTTP methods,
 * each tagged through StringValue with its verb string.
 */
namespace xHttpService.Constants
{
    #region Using Directives

    using xExceptions.Attributes;

    #endregion

    public struct ConfigurationNodeNames
    {
        public const string HTTP_SERVICE_NODE_NAME = "HttpServiceConfiguration";
    }

    public enum XHttpMethod
    {
        [StringValue("GET")]
        Get,

        [StringValue("POST")]
        Post,

        [StringValue("PUT")]
        Put,

        [StringValue("DELETE")]
        Delete
    }
}
