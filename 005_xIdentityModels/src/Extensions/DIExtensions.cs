/*
 * Registers one IXUserRoleHelper singleton. It uses the helper passed in, or else one found by
 * GetRegisteredService, or else a new XDefaultUserRoleHelper.
 */
using Microsoft.Extensions.DependencyInjection;
using xCommons.Extensions;
using xIdentityModels.Interfaces;
using xIdentityModels.Providers;

namespace xIdentityModels.Extensions
{
    public static class DIExtensions
    {
        public static void AddXUserRoleHandler(this IServiceCollection services, IXUserRoleHelper helper = null)
        {
            if (helper.IsNull())
            {
                helper = services.GetRegisteredService<IXUserRoleHelper>();
            }

            // Each call adds a new registration, and Microsoft DI resolves a single
            // IXUserRoleHelper to the last one added.
            if (helper.IsNull())
            {
                services.AddSingleton<IXUserRoleHelper>(new XDefaultUserRoleHelper());
            }
            else
            {
                services.AddSingleton<IXUserRoleHelper>(helper);
            }
        }
    }
}
