/*
 * Shared helpers for identity-aware controllers. They read the connection id, access token,
 * refresh token and expiry from request headers, fall back to tokens saved by ASP.NET Core
 * authentication, and package them with the user's claims. Both RetrieveTokens methods call the
 * three token getters in turn and differ only in result type; GetUserInfo builds on the
 * XTokenResponse variant, and ValidateAndGetUserInfo adds the authorization checks on top. Every
 * helper is marked NonAction, so MVC does not expose these public methods as endpoints.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using IdentityModel;
using xExceptions.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Models;
using xCommons.Extensions;
using xCommons.Configurations;
using xCommons.Providers;
using xCommons.Controllers;
using xIdentityService.Constants;
using xIdentityService.Extensions;
using xIdentityService.Interfaces;

namespace xIdentityService.Controllers
{
    public abstract class XBaseIdentityController : XBaseController
    {
        public IXIdentityProvider IdentityProvider { get; }

        protected XBaseIdentityController(
            ILogger logger,
            XAppConfiguration appConfiguration,
            IXIdentityProvider identityProvider,
            XValidationProvider validationProvider
        )
        : base(
            logger,
            appConfiguration,
            validationProvider
        )
        {
            this.IdentityProvider = identityProvider;
        }

        [NonAction]
        public string GetConnectionId()
        {
            // Stays empty when the requestID header is absent, so callers get "" rather than null.
            string result = "";
            var connectionIdHeader = XHeader.ConnectionId.GetStringValue();
            if (this.Request.Headers.ContainsKey(connectionIdHeader))
            {
                result = this.Request.Headers[connectionIdHeader];
            }
            return result;
        }

        /// <summary>
        ///     UserSelectBy Enum
        ///     ID = 1,
        ///     Username = 2,
        ///     Email = 3,
        ///     MobileNumber = 4
        /// </summary>
        [NonAction]
        public string GetUserSelectByParam(
            XActionRequest model,
            bool forceNotNull = true,
            ICollection<XUserSelectBy> excludes = default
        )
        {
            // Checks for a null model before handing off to the identity provider, which does the
            // actual selection.
            this.ValidationProvider.NotNull(model);

            var result = this.IdentityProvider.GetUserSelectByParam(
                model,
                forceNotNull,
                excludes
            );
            return result;
        }

        [NonAction]
        public async Task<string> GetAccessToken()
        {
            // An explicit Authorization header wins; when the header is absent this is an empty
            // string, which triggers the fallback.
            var accessToken = this.Request.Headers["Authorization"].ToString();
            if (accessToken.IsNullOrEmpty())
            {
                // Falls back to the access_token saved in the authentication properties of the
                // default scheme; this is null unless the handler stored tokens.
                accessToken = await this.HttpContext.GetTokenAsync(
                    "access_token"
                );
            }

            // https://tools.ietf.org/html/rfc6750#section-2.1
            // https://tools.ietf.org/html/rfc6749#section-7.1
            if (accessToken.ToNormalString().Contains("Bearer ".ToNormalString()))
            {
                // Drops the first seven characters, so "Bearer abc.def" becomes "abc.def".
                accessToken = accessToken.Remove(0, "Bearer ".Length);
            }
            return accessToken;
        }

        [NonAction]
        public async Task<string> GetRefreshToken()
        {
            // Same header-then-stored-token lookup as GetAccessToken, but with no Bearer prefix
            // handling.
            var refreshToken = this.Request.Headers["refresh_token"].ToString();
            if (refreshToken.IsNullOrEmpty())
            {
                refreshToken = await this.HttpContext.GetTokenAsync(
                    "refresh_token"
                );
            }
            return refreshToken;
        }

        [NonAction]
        public async Task<long> GetTokenExpiresAt()
        {
            var expiresAtStr = this.Request.Headers["expires_at"].ToString();
            if (expiresAtStr.IsNullOrEmpty())
            {
                expiresAtStr = await this.HttpContext.GetTokenAsync(
                    "expires_at"
                );
            }
            // The string from the header or stored token is turned into a number by ToExpiresAt,
            // which decides its format and unit.
            long expiresAt = xIdentityModels.Extensions.XTokenExtensions.ToExpiresAt(expiresAtStr);

            return expiresAt;
        }

        [NonAction]
        public async Task<XLoginResponse> RetrieveTokensAsXLoginResponse()
        {
            // The three lookups run one after another, and each fallback to GetTokenAsync
            // authenticates the request again.
            var accessToken = await this.GetAccessToken();
            var refreshToken = await this.GetRefreshToken();
            var expiresAt = await this.GetTokenExpiresAt();

            var result = new XLoginResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = expiresAt,
            };
            return result;
        }

        [NonAction]
        public async Task<XTokenResponse> RetrieveTokensAsXTokenResponse()
        {
            var accessToken = await this.GetAccessToken();
            var refreshToken = await this.GetRefreshToken();
            var expiresAt = await this.GetTokenExpiresAt();

            var result = new XTokenResponse()
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = expiresAt,
            };
            return result;
        }

        [NonAction]
        public async Task<XUserClaimsInfoDto> GetUserInfo()
        {
            var claims = this.User.Claims;
            // With no claims there is no user to describe, so default is returned instead of a DTO
            // with empty fields.
            if (!claims.HasChild())
            {
                return default;
            }

            var xTokens = await this.RetrieveTokensAsXTokenResponse();
            var result = new XUserClaimsInfoDto(
                xTokens.AccessToken,
                xTokens.RefreshToken,
                xTokens.ExpiresAt,
                this.User.Claims
            );
            return result;
        }

        [NonAction]
        public async Task<XUserClaimsInfoDto> ValidateAndGetUserInfo()
        {
            // An unauthenticated identity and a missing claim set are both reported as
            // NotAuthorized.
            if (!User.Identity.IsAuthenticated)
            {
                XException.NotAuthorized.Throw();
            }

            var userInfo = await this.GetUserInfo();
            if (userInfo.IsNull())
            {
                XException.NotAuthorized.Throw();
            }
            return userInfo;
        }
    }
}
