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
        GET,

        [StringValue("POST")]
        POST,

        [StringValue("PUT")]
        PUT,

        [StringValue("DELETE")]
        DELETE
    }
}
