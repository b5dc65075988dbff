/*
 * Refreshes the caller's tokens before the request moves on. When the Authorization header carries
 * a token that the token provider knows and whose stored pair is refreshable, the identity
 * provider is asked for a new pair. The incoming header is then rewritten so that later middleware
 * sees the new access token, and a response-start callback hands the new pair to the client. Any
 * failed check ends the refresh quietly and leaves the request as it came. Exceptions from the
 * rest of the pipeline are logged and rethrown.
 */
using System;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using xCommons.Extensions;
using xIdentityModels.Extensions;
using xIdentityModels.Models;
using xIdentityService.Interfaces;

namespace xIdentityService.Middlewares
{

    /// <summary>
    /// Expose Middleware that can handle refresh token request
    /// </summary>
    public class XIdentityTokenRefresherMiddleware
    {
        private readonly ILogger logger;

        private readonly RequestDelegate next;

        private readonly IXTokenProvider tokenProvider;

        private readonly IXIdentityProvider identityProvider;

        /// <summary>
        /// Construct XIdentityTokenRefresherMiddleware
        /// </summary>
        /// <param name="next"></param>
        /// <param name="loggerFactory"></param>
        /// <param name="tokenProvider"></param>
        /// <param name="identityProvider"></param>
        public XIdentityTokenRefresherMiddleware(RequestDelegate next,
             ILoggerFactory loggerFactory,
             IXTokenProvider tokenProvider,
             IXIdentityProvider identityProvider)
        {
            this.next = next;
            this.tokenProvider = tokenProvider;
            this.identityProvider = identityProvider;
            // The logger category is this middleware's type, so its messages can be filtered apart
            // from the rest of the service.
            logger = loggerFactory.CreateLogger<XIdentityTokenRefresherMiddleware>();
        }

        /// <summary>
        /// Expose Invoke Task
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        { 
            // The refresh runs before the rest of the pipeline so that downstream code reads the
            // replaced header. An exception thrown inside HandleRequest is not caught by the try
            // below.
            await HandleRequest(context);           
            try
            {
                await next.Invoke(context);
            }
            catch (Exception exc)
            {
                // Only the message text is logged. The bare throw keeps the original exception and
                // stack, and HandleResponse is then skipped.
                logger.LogError($"Error: {exc.Message}");
                throw;
            }  
            // This is reached only when the rest of the pipeline finished without throwing.
            await HandleResponse(context);
        }

        /// <summary>
        /// Handle Request of Any Coming request
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task HandleRequest(HttpContext context)
        {
            logger.LogInformation("Start Process Request ...");
            // Each check below returns on a negative answer. In that case the request keeps its
            // original header and no token headers are added to the response.
            bool hasAccessToken = this.HasAccessToken(context);
            if (!hasAccessToken)
                return;
            string accessToken = GetAccessToken(context);
            bool isExists = await tokenProvider.IsTokenExists(accessToken);
            if (!isExists)
                return;
            XTokenResponse tokens = await tokenProvider.RetrieveToken(accessToken);
            if (tokens.IsNull())
                return;
            // Refreshability is decided from the stored pair, not from anything the client sent
            // beyond the access token used as the lookup key.
            bool isRefreshable = tokens.IsRefreshable();
            if (!isRefreshable)
                return;
            XTokenResponse refreshedTokens = await identityProvider.RefreshTokens(tokens);
            if (refreshedTokens.IsNull())
                return;
            // The whole header value is overwritten, so a downstream handler that reads
            // Authorization after this point authenticates with the refreshed access token.
            context.Request.Headers["Authorization"] = "Bearer " + refreshedTokens.AccessToken; 
            // The client gets the new pair in the response headers Authorization, refresh_token and expires_at.
            context.Response.OnStarting(() => { context.Response.SetXAuthenticationTokens(refreshedTokens, null); return Task.CompletedTask; });
        }

        /// <summary>
        /// Handle response of any request
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task HandleResponse(HttpContext context)
        {
            logger.LogInformation("Start Process Response ...");
            await Task.Run(() => { });
        }

        /// <summary>
        /// Determine whether access token is presented with the http context
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private bool HasAccessToken(HttpContext context)
        {
            // Gives true only when context, request and headers are all present and an
            // Authorization key exists, even if its value is empty.
            bool hasAccessToken = context.IsNull() || context.Request.IsNull() || context.Request.Headers.IsNull() ? false :
                     context.Request.Headers.ContainsKey("Authorization") ? true : false;
            return hasAccessToken;
        }

        /// <summary>
        /// Retrieve access token from the current http context
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private string GetAccessToken(HttpContext context)
        {
            if (!this.HasAccessToken(context))
                return string.Empty;
            // The example "Bearer abc" becomes "abc". Replace is case-sensitive and removes every
            // occurrence, so "bearer abc" would be passed on to the token provider unchanged.
            var accessToken = context.Request.Headers["Authorization"];
            accessToken = accessToken.ToString().Replace("Bearer ", "");
            return accessToken;
        }
    }

    /// <summary>
    /// Expose X Identity Token Refresher Middleware Extension Helper
    /// </summary>
    public static class XIdentityTokenRefresherDIHelper
    {
        /// <summary>
        /// Expose X Identity Token Refresher Middleware Extension
        /// </summary>
        /// <param name="app"></param>
        public static void UseXIdentityTokenRefresher(this IApplicationBuilder app)
        {
            // UseMiddleware builds the instance once, supplies the RequestDelegate itself and
            // resolves the logger factory and both providers from the service container. Its
            // position relative to authentication decides whether the rewritten header is seen.
            app.UseMiddleware<XIdentityTokenRefresherMiddleware>();
        }
    }
}
