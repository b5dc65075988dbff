/*
 * Startup helpers for the host. One registers authorization with the caller-supplied policies,
 * then the identity helper's policies, and adds a singleton roles authorization handler. The other
 * makes the app apply forwarded client address and scheme headers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using System.Security.Claims;
using xCommons.Extensions;
using xIdentityHelper;

namespace xAiApi.Extensions
{
    public static class XProgramExtensions
    {
        public static void AddXAuthorization(this IServiceCollection services
            , IDictionary<string, AuthorizationPolicy> policies = null)
        {
            services.AddAuthorization(options =>
            {
                // Caller policies are added first. AddPolicy overwrites an existing name, so an
                // identity policy with the same key replaces the caller's one.
                if (!policies.IsNull())
                {
                    foreach (var item in policies)
                    {
                        options.AddPolicy(item.Key, item.Value);
                    }
                }

                //Adds identity policies
                var _identityPolicies = XAuthorizationHelper.GetXAuthorizationPolicies();
                if (!_identityPolicies.IsNull())
                {
                    foreach (var item in _identityPolicies)
                    {
                        options.AddPolicy(item.Key, item.Value);
                    }
                }
            });

            services.AddSingleton<IAuthorizationHandler, xCommons.Authorization.RequiredRolesHandler>();
        }

        public static void UseXForwardOptions(this IApplicationBuilder source)
        {
            var fwdOptions = new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
                RequireHeaderSymmetry = false,
            };

            // Clearing both lists removes the default loopback-only restriction, so forwarded
            // headers are applied whatever the sending address.
            fwdOptions.KnownProxies.Clear();
            fwdOptions.KnownNetworks.Clear();

            source.UseForwardedHeaders(fwdOptions);
        }
    }
}
