/*
 * Fallback role checks in which both critical-data reads and dangerous actions require the admin
 * role, matched against the user's Roles.
 */
using System.Linq;
using xCommons.Extensions;
using xIdentityModels.Constants;
using xIdentityModels.Interfaces;
using xIdentityModels.Models;

namespace xIdentityModels.Providers
{
    public class XDefaultUserRoleHelper : IXUserRoleHelper
    {
        public bool canReadCriticalData(XUserClaimsInfoDto userInfo)
        {
            return isInRole(userInfo, "admin");
        }

        public bool canDoDangerousAction(XUserClaimsInfoDto userInfo)
        {
            return isInRole(userInfo, "admin");
        }


        public bool isInRole(XUserClaimsInfoDto userInfo, string role)
        {
            // Both sides pass through ToNormalString before equality, and an empty Roles gives
            // false.
            return userInfo.Roles.Any(r => r.ToNormalString() == role.ToNormalString());
        }
    }
}
