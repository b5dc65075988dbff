/*
 * Holds the identity service settings that GetXIdentityServiceConfiguration binds from the
 * IdentityServiceConfiguration section; AddIdentityService registers the instance as a singleton
 * and reads Authority, ApiName and ClientSecret from it.
 */
using xModels.Base;
using xIdentityService.Constants;

namespace xIdentityService.Configuration
{
    public class XIdentityServiceConfiguration
    {
        public string Authority { get; set; }
        public string ApiName { get; set; }
        public string ApiSecret { get; set; }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public string XPoweredValue { get; set; }

        public XTokenType TokenType { get; set; }

        public string XRevisionSecretKey { get; set; }

        public int DefaultClientTimeout { get; set; } = 360;
    }
}
