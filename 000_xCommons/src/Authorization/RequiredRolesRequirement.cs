using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace xCommons.Authorization
{
    /// <summary>
    /// Met when the user holds any one of the roles.
    /// </summary>
    public class RequiredRolesRequirement : IAuthorizationRequirement
    {
        public IEnumerable<string> Roles { get; }

        public RequiredRolesRequirement(params string[] roles)
        {
            Roles = roles;
        }
    }
}
