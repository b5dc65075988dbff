/*
 * Holds a token and its expiry; Token is left out of the JSON when null.
 */
using System;
using Newtonsoft.Json;
using xModels.Base;

namespace xIdentityModels.Models
{
    public class XActionResponse 
    {
        [JsonProperty("token", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }
        /// <summary>
        /// A DateTime value is never null, so Expiration is always written.
        /// </summary>
        [JsonProperty("expiration", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime Expiration { get; set; }
    }
}
