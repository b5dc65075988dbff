/*
 * Exercises the xIdentityModels helpers in isolation: filling user info from JWT-style claims,
 * writing token headers on a request and reading them back, signing and validating action tokens,
 * and the header fallback when authentication yields no tokens. Each test builds its own objects,
 * so the tests share no state and can run in any order.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Exceptions;
using xCommons.Extensions;
using xIdentityModels.Constants;
using xIdentityModels.Dtos;
using xIdentityModels.Extensions;
using xIdentityModels.Models;
using xModels.Dtos;
using Xunit;

namespace xTests.xIdentityModels
{
    public class XIdentityModelsTests
    {
        [Fact]
        public void ClaimsFillTheUserInfo()
        {
            var claims = new[]
            {
                new Claim("sub", "u1"), new Claim("unique_name", "ann"), new Claim("email", "ann@x.io"),
                new Claim("gender", "female"), new Claim("is_banned", "False"), new Claim("is_enabled", "true"),
                new Claim("scope", "XAPI.read"), new Claim("scope", "XAPI.write"), new Claim("role", "agent"),
            };
            // The constructor takes the access token, the refresh token and a number, then maps
            // the claims by type; repeated scope claims become a list in claim order, and boolean
            // claims parse whatever their case ("False", "true").
            var info = new XUserClaimsInfoDto("at", "rt", 5, claims);
            Assert.Equal(("u1", "ann", "ann@x.io"), (info.UserId, info.UserName, info.Email));
            Assert.Equal(XGender.Female, info.Gender);
            Assert.False(info.IsBanned);
            Assert.True(info.IsEnabled);
            Assert.Equal(new[] { "XAPI.read", "XAPI.write" }, info.Scopes);
            Assert.Equal(new[] { "agent" }, info.Roles);
            // An empty access token is refused with XErrorException even though the claims are
            // valid.
            Assert.Throws<XErrorException>(() => new XUserClaimsInfoDto("", "rt", 5, claims));
        }

        [Fact]
        public void TokenHeadersRoundTrip()
        {
            var context = new DefaultHttpContext();
            var tokens = new XTokenResponse { AccessToken = "at", RefreshToken = "rt", ExpiresAt = 1700000000 };
            // The secret keys the revision checksum that is written next to the three token
            // values; RetrieveTokens then reads those values back from the same headers.
            context.Request.Headers.SetXAuthenticationTokens(tokens, "secret");
            var read = context.Request.RetrieveTokens();
            Assert.Equal(("at", "rt", 1700000000L), (read.AccessToken, read.RefreshToken, read.ExpiresAt));
            // The revision_checksum header must equal the checksum recomputed from the same tokens
            // and the same secret.
            Assert.Equal(tokens.GetRevisionChecksum("secret"), context.Request.Headers["revision_checksum"].ToString());
            // Expired long ago, so it is due for a refresh; one far ahead is not.
            Assert.True(read.IsRefreshable());
            // With an expiry one hour ahead the token is outside the refresh window, so
            // IsRefreshable is false.
            Assert.False(new XTokenResponse { AccessToken = "a", RefreshToken = "r", ExpiresAt = DateTime.UtcNow.AddHours(1).ToTimestamp() }.IsRefreshable());
        }

        [Fact]
        public async Task ContextTokensFallBackToTheHeadersWhenAuthenticationHoldsNone()
        {
            var services = new ServiceCollection().AddLogging();
            // A cookie scheme with no cookie on the request authenticates nobody, which forces
            // RetrieveTokens to fall back to the raw headers.
            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
            var context = new DefaultHttpContext { RequestServices = services.BuildServiceProvider() };
            context.Request.Headers["Authorization"] = "Bearer hdr-token";
            context.Request.Headers["refresh_token"] = "hdr-rt";
            context.Request.Headers["expires_at"] = "123";
            // The Bearer prefix is stripped from Authorization, and the expires_at header is
            // parsed to a long.
            var read = await global::xIdentityModels.Extensions.XTokenExtensions.RetrieveTokens(context);
            Assert.Equal(("hdr-token", "hdr-rt", 123L), (read.AccessToken, read.RefreshToken, read.ExpiresAt));
        }

        [Fact]
        public void ActionRequestTokenValidatesOnlyTheSignedContext()
        {
            // Action is left at its default; Prepare signs the Context, so changing
            // Context.UserName after signing must make validation fail.
            var token = new XActionRequestToken { Action = default, Context = new XActionRequestContext { UserName = "ann" } };
            token.Prepare("secret");
            Assert.True(token.Validate("secret"));
            // Validating with a different secret fails, so the signature depends on the secret as
            // well as the context.
            Assert.False(token.Validate("other"));
            token.Context.UserName = "bob";
            Assert.False(token.Validate("secret"));
        }

        [Fact]
        public void OpenActionTokenSignsTheRequest()
        {
            // Local factory in which Timestamp holds the expiry as a ToTimestamp string, so a past
            // expiry makes an expired request.
            XOpenActionRequestDto Request(string action, DateTime expiry) => new XOpenActionRequestDto
            {
                Action = action, Payload = "p", Device = new XDeviceDto { Os = "os" }, Timestamp = expiry.ToTimestamp().ToString(),
            };
            var request = Request("GetUserInfo", DateTime.UtcNow.AddMinutes(5));
            var token = request.ToOpenActionToken();
            // The token is a fixed 32 characters long, and changing Payload afterwards must break
            // validation.
            Assert.Equal(32, token.Length);
            Assert.True(request.ValidateToken(token));
            request.Payload = "changed";
            Assert.False(request.ValidateToken(token));
            // An expired timestamp, or an action other than GetUserInfo, yields an empty token
            // instead of throwing.
            Assert.Equal("", Request("GetUserInfo", DateTime.UtcNow.AddMinutes(-1)).ToOpenActionToken());
            Assert.Equal("", Request("Other", DateTime.UtcNow.AddMinutes(5)).ToOpenActionToken());
        }
    }
}
