/*
 * Binds an OpenID Connect discovery document's JSON to typed properties. Each JsonProperty maps
 * one snake_case key to a PascalCase member so Newtonsoft.Json can read and write it. Endpoint
 * entries stay plain strings and are not checked as URIs. Keys with no matching member are dropped
 * under Newtonsoft's default settings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace xIdentityModels.Dtos
{
    public class XDiscoveryDocumentDto
    {
        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("jwks_uri")]
        public string JwksUri { get; set; }

        [JsonProperty("authorization_endpoint")]
        public string AuthorizationEndpoint { get; set; }

        [JsonProperty("token_endpoint")]
        public string TokenEndpoint { get; set; }

        [JsonProperty("userinfo_endpoint")]
        public string UserinfoEndpoint { get; set; }

        [JsonProperty("end_session_endpoint")]
        public string EndSessionEndpoint { get; set; }

        [JsonProperty("check_session_iframe")]
        public string CheckSessionIframe { get; set; }

        [JsonProperty("revocation_endpoint")]
        public string RevocationEndpoint { get; set; }

        [JsonProperty("introspection_endpoint")]
        public string IntrospectionEndpoint { get; set; }

        [JsonProperty("device_authorization_endpoint")]
        public string DeviceAuthorizationEndpoint { get; set; }

        /// <summary>
        /// When this key is absent the bool keeps its default of false, so a missing flag reads the
        /// same as an explicit false; the same holds for the other logout flags and
        /// RequestParameterSupported.
        /// </summary>
        [JsonProperty("frontchannel_logout_supported")]
        public bool FrontchannelLogoutSupported { get; set; }

        [JsonProperty("frontchannel_logout_session_supported")]
        public bool FrontchannelLogoutSessionSupported { get; set; }

        [JsonProperty("backchannel_logout_supported")]
        public bool BackchannelLogoutSupported { get; set; }

        [JsonProperty("backchannel_logout_session_supported")]
        public bool BackchannelLogoutSessionSupported { get; set; }

        /// <summary>
        /// If the key is missing, this list and the other lists below stay null instead of empty,
        /// so readers must check for null before iterating.
        /// </summary>
        [JsonProperty("scopes_supported")]
        public List<string> ScopesSupported { get; set; }

        [JsonProperty("claims_supported")]
        public List<string> ClaimsSupported { get; set; }

        [JsonProperty("grant_types_supported")]
        public List<string> GrantTypesSupported { get; set; }

        [JsonProperty("response_types_supported")]
        public List<string> ResponseTypesSupported { get; set; }

        [JsonProperty("response_modes_supported")]
        public List<string> ResponseModesSupported { get; set; }

        [JsonProperty("token_endpoint_auth_methods_supported")]
        public List<string> TokenEndpointAuthMethodsSupported { get; set; }

        [JsonProperty("id_token_signing_alg_values_supported")]
        public List<string> IdTokenSigningAlgValuesSupported { get; set; }

        [JsonProperty("subject_types_supported")]
        public List<string> SubjectTypesSupported { get; set; }

        [JsonProperty("code_challenge_methods_supported")]
        public List<string> CodeChallengeMethodsSupported { get; set; }

        [JsonProperty("request_parameter_supported")]
        public bool RequestParameterSupported { get; set; }

        /// <summary>
        /// Bound the same way as the standard keys; if the provider omits it, the value stays null.
        /// </summary>
        [JsonProperty("account_api")]
        public string AccountApi { get; set; }
    }
}
