using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using xCommons.Extensions;
using xIdentityModels.Constants;

namespace xIdentityModels.Models
{
    public class XActionRequestToken
    {
        public XAction Action { get; set; }

        public XActionRequestContext Context { get; set; }

        public string Token { get; set; }

        public void Prepare(string secret)
        {
            this.Token = ComputeToken(secret);
        }

        /// <summary>
        /// Recomputes with the current Context, so it passes only if the context serializes exactly
        /// as it did at Prepare. The hex strings are compared in fixed time.
        /// </summary>
        public bool Validate(string secret)
        {
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ComputeToken(secret)), Encoding.UTF8.GetBytes(this.Token ?? ""));
        }

        /// <summary>
        /// HMAC-SHA256 keyed with the UTF-8 secret, computed over the Action name followed by the
        /// context JSON.
        /// </summary>
        private string ComputeToken(string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? "")))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(this.Action.ToString() + this.Context.ToJSON()));
                // Lowercase hex without dashes: the 32 hash bytes give a 64-character string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

}
