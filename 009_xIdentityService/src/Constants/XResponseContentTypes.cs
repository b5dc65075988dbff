/*
 * MIME type strings for JSON, JavaScript and HTML responses.
 */
namespace xIdentityService.Constants
{
    public struct XResponseContentTypes
    {
        public const string JSON = "application/json";
        public const string JavaScript = "text/javascript";
        public const string HTML = "text/html";
    }
}
