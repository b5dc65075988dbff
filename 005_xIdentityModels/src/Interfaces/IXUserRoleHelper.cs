/*
 * Declares yes-or-no role checks, each evaluated from a user's claims info.
 */
using xIdentityModels.Models;

namespace xIdentityModels.Interfaces
{
    public interface IXUserRoleHelper
    {
        bool canReadCriticalData(XUserClaimsInfoDto userInfo);
        bool canDoDangerousAction(XUserClaimsInfoDto userInfo);
        bool isInRole(XUserClaimsInfoDto userInfo, string role);
    }
}
