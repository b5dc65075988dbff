/*
 * Converts tokens between JWT, HTTP header and response-model forms. Action request tokens travel
 * as three JWT claims (Action, Context, Token): ToJwtClaims builds them, and
 * ParseActionRequestToken reads them back after validation against the given parameters. The
 * access token, refresh token and expiry are read into XTokenResponse from headers or stored
 * authentication properties. They are written back as Authorization, refresh_token and expires_at
 * headers, optionally with a revision_checksum keyed by a secret. Expiry is carried throughout as
 * absolute unix seconds, which IsRefreshable compares with the current time.
 */
using IdentityModel.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using xCommons.Extensions;
using xExceptions.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Models;

namespace xIdentityModels.Extensions
{
    public static class XTokenExtensions
    {
        public static string ToTokenString(this SecurityToken source, JwtSecurityTokenHandler tokenHandler)
        {
            return tokenHandler.WriteToken(source);
        }

        /// <summary>
        /// Any exception the handler throws during validation, for example for a bad signature or
        /// lifetime, becomes false instead of propagating.
        /// </summary>
        public static bool ValidateToken(this string token, JwtSecurityTokenHandler tokenHandler, TokenValidationParameters tokenValidationParams)
        {
            if (token.IsNullOrEmpty())
                return false;

            SecurityToken validatedToken = null;
            try
            {
                tokenHandler.ValidateToken(token, tokenValidationParams, out validatedToken);
            }
            catch
            {
                return false;
            }

            return validatedToken != null;
        }

        public static SecurityToken ToSecurityToken(this string token, JwtSecurityTokenHandler tokenHandler, TokenValidationParameters tokenValidationParams)
        {
            // The token is validated before it is read, so a well-formed but invalid token yields
            // null, and any read failure yields null as well.
            if (token.IsNullOrEmpty() || !token.ValidateToken(tokenHandler, tokenValidationParams))
                return null;

            try
            {
                return tokenHandler.ReadToken(token);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reverses ToJwtClaims. The token must validate, read as a JwtSecurityToken and carry all
        /// three claims, or null is returned.
        /// </summary>
        public static XActionRequestToken ParseActionRequestToken(this string token, JwtSecurityTokenHandler tokenHandler, TokenValidationParameters tokenValidationParams)
        {
            if (token.IsNullOrEmpty() || !token.ValidateToken(tokenHandler, tokenValidationParams))
                return null;

            JwtSecurityToken tokenObject = null;

            try
            {
                tokenObject = tokenHandler.ReadToken(token) as JwtSecurityToken;
            }
            catch
            {
                return null;
            }

            if (tokenObject == null)
                return null;

            Claim actionClaim = tokenObject.Claims.FirstOrDefault(c => c.Type == "Action");
            Claim contextClaim = tokenObject.Claims.FirstOrDefault(c => c.Type == "Context");
            Claim tokenClaim = tokenObject.Claims.FirstOrDefault(c => c.Type == "Token");

            if (actionClaim == null || contextClaim == null || tokenClaim == null)
                return null;

            string actionStr = actionClaim.Value;
            int actionInt = 0;
            // An Action value that is not an integer leaves actionInt at 0, so it maps to XAction
            // value 0 instead of failing.
            try { int.TryParse(actionStr, out actionInt); } catch { }

            // An empty Context claim, which ToJwtClaims writes for a null context, comes back as a
            // null context.
            XActionRequestContext context = contextClaim.Value.IsNullOrEmpty() ? null : contextClaim.Value.FromJSON<XActionRequestContext>();
            string tok = tokenClaim.Value;

            return new XActionRequestToken
            {
                Action = (XAction)actionInt,
                Context = context,
                Token = tok
            };
        }

        public static bool IsSameAs(this XActionRequestContext source, XActionRequestContext dest)
        {
            // Null on either side is never equal, even when both are null; otherwise two contexts
            // match when their serialized JSON text is identical.
            if (source == null || dest == null)
                return false;

            bool result = source.ToJSON() == dest.ToJSON();
            return result;
        }

        /// <summary>
        /// Action is written as its integer value, and a null context or token becomes an empty
        /// string. ParseActionRequestToken reads these back as the action number, a null context
        /// and an empty token.
        /// </summary>
        public static Claim[] ToJwtClaims(this XActionRequestToken source)
        {
            XAction action = source.Action;
            XActionRequestContext requestContext = source.Context;
            string token = source.Token;
            Claim[] result = new Claim[]
            {
                new Claim("Action", ((int)action).ToString(), ClaimValueTypes.Integer),
                new Claim("Context", requestContext == null ? "" : requestContext.ToJSON(), ClaimValueTypes.String),
                new Claim("Token", token.IsNullOrEmpty() ? "" : token, ClaimValueTypes.String)
            };

            return result;
        }

        public static SecurityToken ToJwtToken(this XActionRequestToken source, JwtSecurityTokenHandler tokenHandler, SecurityTokenDescriptor tokenDescriptor)
        {
            Claim[] claims = source.ToJwtClaims();
            // The caller's descriptor is modified: its Subject is replaced with these claims, so a
            // descriptor shared between calls keeps the last claims set.
            tokenDescriptor.Subject = new ClaimsIdentity(claims);
            SecurityToken result = tokenHandler.CreateToken(tokenDescriptor);

            return result;
        }

        /// <summary>
        /// Reads raw request headers; a missing header gives an empty string, and expires_at is
        /// converted directly, without the date fallback of ToExpiresAt.
        /// </summary>
        public static XTokenResponse RetrieveTokens(this HttpRequest source)
        {
            string accessToken = source.Headers["Authorization"].ToString();
            string refreshToken = source.Headers["refresh_token"].ToString();
            string expiresAtStr = source.Headers["expires_at"].ToString();
            long expiresAt = expiresAtStr.ConvertTo<long>();

            // The prefix is searched for anywhere after both sides pass through ToNormalString,
            // and then the first seven characters, the length of "Bearer ", are removed.
            if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
                accessToken = accessToken.Remove(0, "Bearer ".Length);

            return new XTokenResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = expiresAt
            };
        }

        /// <summary>
        /// Reads an expires_at value as unix seconds. Authentication stores it as a round-trip
        /// date, which is converted; other text goes through ConvertTo.
        /// </summary>
        public static long ToExpiresAt(this string expiresAtStr)
        {
            long expiresAt = expiresAtStr.ConvertTo<long>();
            // Example: "3600" converts directly to 3600. Text for which ConvertTo yields 0 is then
            // tried as a date, with a missing offset treated as UTC, and turned into unix seconds.
            if (expiresAt == 0 && DateTimeOffset.TryParse(expiresAtStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset expiry))
                expiresAt = expiry.ToUnixTimeSeconds();

            return expiresAt;
        }

        /// <summary>
        /// Prefers tokens saved by the authentication handler and falls back to the request headers
        /// field by field. For the two tokens the fallback applies only when the stored value is
        /// null, not when it is empty; for expiry it applies when the stored value gives 0.
        /// </summary>
        public static async Task<XTokenResponse> RetrieveTokens(this HttpContext source)
        {
            string accessToken = await source.GetTokenAsync("access_token");

            if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
                accessToken = accessToken.Remove(0, "Bearer ".Length);

            string refreshToken = await source.GetTokenAsync("refresh_token");
            string expiresAtStr = await source.GetTokenAsync("expires_at");
            long expiresAt = expiresAtStr.ToExpiresAt();

            var headerRequestTokens = source.Request.RetrieveTokens();

            XTokenResponse result = new XTokenResponse
            {
                AccessToken = accessToken ?? headerRequestTokens.AccessToken,
                RefreshToken = refreshToken ?? headerRequestTokens.RefreshToken,
                ExpiresAt = expiresAt != 0 ? expiresAt : headerRequestTokens.ExpiresAt
            };

            return result;
        }

        public static async Task<XTokenResponse> RetrieveTokens(this ActionExecutingContext source)
        {
            XTokenResponse result = await source.HttpContext.RetrieveTokens();
            return result;
        }

        public static XTokenResponse RetrieveTokens(this XUserClaimsInfoDto source)
        {
            XTokenResponse result = new XTokenResponse
            {
                AccessToken = source.AccessToken,
                RefreshToken = source.RefreshToken,
                ExpiresAt = source.ExpiresAt
            };

            return result;
        }

        /// <summary>
        /// Same header reading as the HttpRequest overload, but it works on any header dictionary,
        /// such as one taken from a response.
        /// </summary>
        public static XTokenResponse RetrieveTokens(this IHeaderDictionary source)
        {
            string accessToken = source["Authorization"].ToString() ?? "";
            if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
                accessToken = accessToken.Remove(0, "Bearer ".Length);

            string refreshToken = source["refresh_token"].ToString() ?? "";
            string expiresAtStr = source["expires_at"].ToString() ?? "";
            long expiresAt = expiresAtStr.ConvertTo<long>();

            XTokenResponse result = new XTokenResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = expiresAt
            };

            return result;
        }

        public static XLoginResponse CreateXLoginResponse(this TokenResponse source)
        {
            // A null or error response is passed to ExceptionExtensions.Throw as
            // XException.InvalidToken.
            if (source.IsNull() || source.IsError)
                ExceptionExtensions.Throw(XException.InvalidToken, null);

            // ExpiresIn is relative seconds, and adding it to the current unix time gives the
            // absolute expiry: now 1000 and ExpiresIn 3600 give 4600.
            long expiresAt = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds() + source.ExpiresIn;

            XLoginResponse result = new XLoginResponse
            {
                AccessToken = source.AccessToken,
                RefreshToken = source.RefreshToken,
                ExpiresAt = expiresAt
            };

            return result;
        }
        public static XTokenResponse CreateXTokenResponse(this TokenResponse source)
        {
            if (source.IsNull() || source.IsError)
                ExceptionExtensions.Throw(XException.InvalidToken, null);

            long expiresAt = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds() + source.ExpiresIn;

            XTokenResponse result = new XTokenResponse
            {
                AccessToken = source.AccessToken,
                RefreshToken = source.RefreshToken,
                ExpiresAt = expiresAt
            };

            return result;
        }

        /// <summary>
        /// Null stays null; the fields are copied unchanged, including the absolute ExpiresAt.
        /// </summary>
        public static XTokenResponse ToXTokenResponse(this XLoginResponse source)
        {
            if (source.IsNull())
                return null;

            return new XTokenResponse
            {
                AccessToken = source.AccessToken,
                RefreshToken = source.RefreshToken,
                ExpiresAt = source.ExpiresAt
            };
        }

        public static void SetXAuthenticationTokens(this IHeaderDictionary source, XLoginResponse model, string secret = null)
        {
            // Existing values are removed first so each header ends up with only the values
            // written here. revision_checksum is removed even when no secret is given, so an
            // earlier checksum never stays next to new tokens.
            source.Remove("Authorization");
            source.Remove("refresh_token");
            source.Remove("expires_at");
            source.Remove("revision_checksum");

            source.Add("Authorization", "Bearer " + model.AccessToken);
            source.Add("refresh_token", model.RefreshToken ?? "");
            source.Add("expires_at", $"{model.ExpiresAt}");

            // The checksum is added only with a non-empty secret. It covers the three values just
            // written, so a receiver with the same secret can check them through
            // ValidateRevisionChecksum.
            if (!secret.IsNullOrEmpty())
            {
                string checksum = model.GetRevisionChecksum(secret);
                source.Add("revision_checksum", checksum);
            }
        }
        public static void SetXAuthenticationTokens(this IHeaderDictionary source, XTokenResponse model, string secret = null)
        {
            source.Remove("Authorization");
            source.Remove("refresh_token");
            source.Remove("expires_at");
            source.Remove("revision_checksum");

            source.Add("Authorization", "Bearer " + model.AccessToken);
            source.Add("refresh_token", model.RefreshToken ?? "");
            source.Add("expires_at", $"{model.ExpiresAt}");

            if (!secret.IsNullOrEmpty())
            {
                string checksum = model.GetRevisionChecksum(secret);
                source.Add("revision_checksum", checksum);
            }
        }

        public static void SetXAuthenticationTokens(this HttpRequestHeaders source, XLoginResponse model)
        {
            // Outgoing HttpClient requests get the three token headers but never a
            // revision_checksum, though any existing one is still removed.
            source.Remove("Authorization");
            source.Remove("refresh_token");
            source.Remove("expires_at");
            source.Remove("revision_checksum");

            source.Add("Authorization", "Bearer " + model.AccessToken);
            source.Add("refresh_token", model.RefreshToken ?? "");
            source.Add("expires_at", $"{model.ExpiresAt}");
        }
        public static void SetXAuthenticationTokens(this HttpRequestHeaders source, XTokenResponse model)
        {
            source.Remove("Authorization");
            source.Remove("refresh_token");
            source.Remove("expires_at");
            source.Remove("revision_checksum");

            source.Add("Authorization", "Bearer " + model.AccessToken);
            source.Add("refresh_token", model.RefreshToken ?? "");
            source.Add("expires_at", $"{model.ExpiresAt}");
        }

        public static void SetXAuthenticationTokens(this HttpRequest source, XLoginResponse model)
        {
            source.Headers.SetXAuthenticationTokens(model);
        }
        public static void SetXAuthenticationTokens(this HttpRequest source, XTokenResponse model)
        {
            source.Headers.SetXAuthenticationTokens(model);
        }

        public static void SetXAuthenticationTokens(this HttpRequestMessage source, XLoginResponse model)
        {
            source.Headers.SetXAuthenticationTokens(model);
        }
        public static void SetXAuthenticationTokens(this HttpRequestMessage source, XTokenResponse model)
        {
            source.Headers.SetXAuthenticationTokens(model);
        }

        /// <summary>
        /// Responses always take a secret argument, which is passed on to the IHeaderDictionary
        /// overload; a null or empty secret writes no checksum.
        /// </summary>
        public static void SetXAuthenticationTokens(this HttpResponse source, XLoginResponse model, string secret)
        {
            source.Headers.SetXAuthenticationTokens(model, secret);
        }
        public static void SetXAuthenticationTokens(this HttpResponse source, XTokenResponse model, string secret)
        {
            source.Headers.SetXAuthenticationTokens(model, secret);
        }

        /// <summary>
        /// Requires both tokens to be non-empty. It is true once the current time is within 600
        /// seconds of ExpiresAt or past it: with ExpiresAt 10000, now 9401 gives true and now 9400
        /// gives false.
        /// </summary>
        public static bool IsRefreshable(this XLoginResponse source)
        {
            bool modelValid = !source.IsNull() && !source.AccessToken.IsNullOrEmpty() && !source.RefreshToken.IsNullOrEmpty();
            if (!modelValid)
                return false;

            long unixTimeSeconds = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            bool result = unixTimeSeconds > source.ExpiresAt - 600;

            return result;
        }
        public static bool IsRefreshable(this XTokenResponse source)
        {
            bool modelValid = !source.IsNull() && !source.AccessToken.IsNullOrEmpty() && !source.RefreshToken.IsNullOrEmpty();
            if (!modelValid)
                return false;

            long unixTimeSeconds = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            bool result = unixTimeSeconds > source.ExpiresAt - 600;

            return result;
        }

        /// <summary>
        /// MD5 over the access token, secret, refresh token, secret and expiry, in that order.
        /// Changing any of the three values or the secret changes the digest.
        /// </summary>
        public static string GetRevisionChecksum(this XLoginResponse source, string secret)
        {
            return (source.AccessToken + secret + source.RefreshToken + secret + source.ExpiresAt.ToString()).ToMd5String();
        }
        public static string GetRevisionChecksum(this XTokenResponse source, string secret)
        {
            return (source.AccessToken + secret + source.RefreshToken + secret + source.ExpiresAt.ToString()).ToMd5String();
        }

        /// <summary>
        /// Recomputes the checksum from the model's current values and compares it with the
        /// received one.
        /// </summary>
        public static bool ValidateRevisionChecksum(this XLoginResponse source, string checksum, string secret)
        {
            string expectedChecksum = source.GetRevisionChecksum(secret);
            return FixedTimeEquals(checksum, expectedChecksum);
        }
        public static bool ValidateRevisionChecksum(this XTokenResponse source, string checksum, string secret)
        {
            string expectedChecksum = source.GetRevisionChecksum(secret);
            return FixedTimeEquals(checksum, expectedChecksum);
        }

        /// <summary>
        /// Two nulls compare equal and a single null does not. Otherwise the length difference is
        /// folded into diff, and every character pair up to the shorter length is XORed in without
        /// stopping early. For example, "ab" against "abc" gives 2 ^ 3 = 1, so the result is false.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            if (left == null || right == null)
                return left == right;

            int diff = left.Length ^ right.Length;
            for (int i = 0; i < left.Length && i < right.Length; i++)
                diff |= left[i] ^ right[i];

            return diff == 0;
        }
    }
}
