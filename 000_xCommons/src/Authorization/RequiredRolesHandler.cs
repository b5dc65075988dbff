using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using xCommons.Extensions;

namespace xCommons.Authorization
{
    /// <summary>
    /// Reads roles from "role" claims (introspection) and from the mapped role claim type (JWT),
    /// compared in their normal form.
    /// </summary>
    public class RequiredRolesHandler : AuthorizationHandler<RequiredRolesRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, RequiredRolesRequirement requirement)
        {
            var roles = context.User.Claims
                .Where(c => c.Type == "role" || c.Type == ClaimTypes.Role)
                .Select(c => c.Value.ToNormalString());
            if (requirement.Roles.HasChild() && roles.Intersect(requirement.Roles.Select(r => r.ToNormalString())).Any())
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}
