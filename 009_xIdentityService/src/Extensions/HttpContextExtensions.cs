/*
 * Gets the tokens for the current request from headers or from authentication state, and bundles
 * them into an XTokenResponse. The access, refresh and expiry readers each try a request header
 * first. When the header is empty, they fall back to the token stored by the default
 * authentication scheme. RetrieveTokensAsXTokenResponse calls these three readers in turn.
 * GetXTokenAsync works differently: it authenticates with an explicit scheme and reads a named
 * token from the resulting properties.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Extensions;
using xIdentityModels.Models;
using xIdentityService.Constants;

namespace xIdentityService.Extensions
{
    public static class HttpContextExtensions
    {
        public static IAuthenticationService GetAuthenticationService(this HttpContext context)
        {
            var result = context.RequestServices.GetRequiredService<IAuthenticationService>();
            return result;
        }

        public static async Task<string> GetXTokenAsync(this HttpContext context, string tokenName,
                                XAuthenticationScheme scheme = XAuthenticationScheme.XToken)
        {
            if (tokenName.IsNullOrEmpty())
                return null;

            var authenticationService = context.GetAuthenticationService();

            if (authenticationService == null || authenticationService.IsNull())
                return null;

            // The scheme enum is turned into its scheme name string. A result without properties
            // yields null through the null-conditional chain instead of throwing.
            var authenticateResult = await authenticationService.AuthenticateAsync(context, scheme.GetStringValue());
            var result = authenticateResult?.Properties?.GetTokenValue(tokenName);

            return result;
        }

        public static async Task<string> GetAccessToken(this HttpContext context)
        {
            // A missing header gives an empty string rather than null, which is why the empty
            // check and the fallback to the stored "access_token" follow.
            string accessToken = context.Request.Headers["Authorization"].ToString();

            if (accessToken.IsNullOrEmpty())
            {
                accessToken = await context.GetTokenAsync("access_token");
            }

            if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
            {
                // Drops the first seven characters, the length of "Bearer ", so "Bearer abc"
                // becomes "abc". A value whose normalized form lacks the prefix is returned as is.
                accessToken = accessToken.Remove(0, "Bearer ".Length);
            }

            return accessToken;
        }

        public static async Task<string> GetRefreshToken(this HttpContext context)
        {
            // Reads a custom "refresh_token" header rather than Authorization, and no prefix is
            // stripped from it.
            string refreshToken = context.Request.Headers["refresh_token"].ToString();

            if (refreshToken.IsNullOrEmpty())
            {
                refreshToken = await context.GetTokenAsync("refresh_token");
            }

            return refreshToken;
        }

        /// <summary>
        /// Reads the header first, then the stored "expires_at". ConvertTo decides the result for
        /// missing or non-numeric text other than a date.
        /// </summary>
        public static async Task<long> GetTokenExpiresAt(this HttpContext context)
        {
            string expiresAtStr = context.Request.Headers["expires_at"].ToString();

            if (expiresAtStr.IsNullOrEmpty())
            {
                expiresAtStr = await context.GetTokenAsync("expires_at");
            }

            long expiresAt = xIdentityModels.Extensions.XTokenExtensions.ToExpiresAt(expiresAtStr);
            return expiresAt;
        }

        public static async Task<XTokenResponse> RetrieveTokensAsXTokenResponse(this HttpContext context)
        {
            // Each reader may run its own authentication fallback, so one call can authenticate
            // the default scheme up to three times.
            string accessToken = await context.GetAccessToken();
            string refreshToken = await context.GetRefreshToken();
            long expiresAt = await context.GetTokenExpiresAt();

            var result = new XTokenResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = expiresAt
            };

            return result;
        }
    }
}
