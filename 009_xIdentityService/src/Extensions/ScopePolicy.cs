/*
 * Builds a standalone authorization policy through RequireScope that passes when the user holds a
 * "scope" claim matching any given value.
 */
using Microsoft.AspNetCore.Authorization;

namespace xIdentityService.Extensions
{
    public static class ScopePolicy
    {
        public static AuthorizationPolicy Create(params string[] scopes)
        {
            var builder = new AuthorizationPolicyBuilder()
                .RequireScope(scopes);

            return builder.Build();
        }
    }
}
