/*
 * Adds a policy-builder shortcut that requires a "scope" claim whose value equals any one of the
 * given scopes.
 */
using Microsoft.AspNetCore.Authorization;

namespace xIdentityService.Extensions
{
    public static class AuthorizationPolicyBuilderExtensions
    {
        public static AuthorizationPolicyBuilder RequireScope(this AuthorizationPolicyBuilder builder, params string[] scope)
        {
            return builder.RequireClaim("scope", scope);
        }
    }
}
