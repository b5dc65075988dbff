/*
 * Checks the authorization policies from XAuthorizationHelper and the role helpers of
 * xIdentityHelper against hand-built claim sets, with no server involved. One authorization
 * service is built from those policies plus RequiredRolesHandler and shared by every test. Passes
 * wraps the given claims in an authenticated identity and reports whether a named policy succeeds.
 * The last test calls the string-array role extensions directly.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Authorization;
using xCommons.Exceptions;
using xIdentityHelper;
using xIdentityHelper.Extensions;
using Xunit;

namespace xTests.xIdentityHelper
{
    public class XIdentityHelperTests
    {
        /// <summary>
        /// Built once by the static initializer and shared by all tests, which only read from it;
        /// the service provider behind it is never disposed.
        /// </summary>
        private static readonly IAuthorizationService AUTHORIZATION = BuildAuthorization();

        private static IAuthorizationService BuildAuthorization()
        {
            var services = new ServiceCollection().AddLogging();
            services.AddAuthorization(options =>
            {
                foreach (var policy in XAuthorizationHelper.GetXAuthorizationPolicies())
                {
                    options.AddPolicy(policy.Key, policy.Value);
                }
            });
            // Registered next to the policies so that the requirements it handles get evaluated; a
            // policy requirement that no handler marks as met leaves the policy failed.
            services.AddSingleton<IAuthorizationHandler, RequiredRolesHandler>();
            return services.BuildServiceProvider().GetRequiredService<IAuthorizationService>();
        }

        private static async Task<bool> Passes(string policy, params (string Type, string Value)[] claims)
        {
            // The authentication type "test" makes the identity authenticated, since a
            // ClaimsIdentity with no type has IsAuthenticated false. With no claims given, the
            // identity is still authenticated but carries nothing, as in the last role assertion.
            var user = new ClaimsPrincipal(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "test"));
            return (await AUTHORIZATION.AuthorizeAsync(user, policy)).Succeeded;
        }

        [Fact]
        public async Task ScopePoliciesAcceptOnlyTheirOwnScope()
        {
            Assert.True(await Passes(XPolicies.ReadAccess, ("scope", "XAPI.read")));
            Assert.False(await Passes(XPolicies.ReadAccess, ("scope", "XAPI.write")));
            // Each scope is its own Claim, not one space-separated value; WriteAccess passes only
            // when the write scope is present.
            Assert.True(await Passes(XPolicies.WriteAccess, ("scope", "XAPI.read"), ("scope", "XAPI.write")));
            Assert.False(await Passes(XPolicies.WriteAccess, ("scope", "XAPI.read")));
            // AdminAccess fails even when both the read and write scopes are present.
            Assert.False(await Passes(XPolicies.AdminAccess, ("scope", "XAPI.read"), ("scope", "XAPI.write")));
            Assert.False(await Passes(XPolicies.ManageAccess, ("scope", "XAPI.read")));
            Assert.True(await Passes(XPolicies.ManageAccess, ("scope", "manage")));
            Assert.False(await Passes(XPolicies.AdminAccess, ("scope", "manage")));
        }

        [Fact]
        public async Task RolePoliciesAcceptAnyListedRoleFromEitherClaimType()
        {
            Assert.True(await Passes(XPolicies.User, ("role", "user")));
            Assert.False(await Passes(XPolicies.Agent, ("role", "user")));
            // The short "role" type and ClaimTypes.Role mixed on one identity still satisfy Agent,
            // so roles are read from both claim types.
            Assert.True(await Passes(XPolicies.Agent, ("role", "user"), (ClaimTypes.Role, "journalist")));
            Assert.False(await Passes(XPolicies.Admin, ("role", "agent")));
            // is_enabled "True" with a capital letter is accepted, while is_banned "true" makes
            // the policy fail.
            Assert.True(await Passes(XPolicies.EnabledAdmin, ("role", "admin"), ("is_banned", "false"), ("is_enabled", "True")));
            Assert.False(await Passes(XPolicies.EnabledAdmin, ("role", "admin"), ("is_banned", "true"), ("is_enabled", "True")));
            Assert.False(await Passes(XPolicies.User));
        }

        [Fact]
        public void TopRoleIsTheHighestRanked()
        {
            // Journalist is expected as the top role of agent and journalist, so the result
            // follows rank.
            Assert.Equal(XUserRole.Journalist, new[] { "agent", "journalist" }.GetTopRole());
            Assert.True(new[] { "admin" }.HasRolePermissions(XUserRole.Reporter));
            Assert.False(new[] { "agent" }.HasRolePermissions("reporter"));
            // An empty role list has no top role and throws XErrorException rather than returning
            // a default.
            Assert.Throws<XErrorException>(() => new string[0].GetTopRole());
        }
    }
}
