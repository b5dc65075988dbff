/*
 * Sets up dependency injection and the request pipeline for the identity service.
 * AddXIdentityService reads or takes an XIdentityServiceConfiguration and hands it to
 * AddIdentityService, which registers the configuration, two authentication schemes, a role
 * authorization handler and the identity, token and security providers. The "token" scheme
 * validates JWT access tokens and forwards requests whose bearer token has no dot to the
 * "introspection" scheme, which checks reference tokens with the authority. AddXTokenProvider lets
 * a host supply its own IXTokenProvider; otherwise an in-memory one is added.
 */
using System;
using System.Net.Http;
using System.Security.Claims;
using IdentityModel;
using IdentityModel.AspNetCore.OAuth2Introspection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using xCommons.Extensions;
using xCommons.Authorization;
using xIdentityModels.Constants;
using xIdentityService.Constants;
using xIdentityService.Configuration;
using xIdentityService.Interfaces;
using xIdentityService.Providers;
using xIdentityService.Security;

namespace xIdentityService.DI
{
    public static class XDIHelperExtension
    {
        public static XIdentityServiceConfiguration GetXIdentityServiceConfiguration(
            this IConfiguration config
        )
        {
            // Get returns null when the section is missing and ignores keys it cannot match, so a
            // missing or misspelled section is not reported here.
            var section = config.GetSection(
                ConfigurationNodeNames.IDENTITY_SERVICE_NODE_NAME
            );
            return section.Get<XIdentityServiceConfiguration>();
        }

        public static void AddXIdentityService(
            this IServiceCollection services,
            IConfiguration configuration,
            ServiceLifetime lifeTime = ServiceLifetime.Singleton
        )
        {
            var config = configuration.GetXIdentityServiceConfiguration();
            services.AddIdentityService(config, lifeTime);
        }

        public static void AddXIdentityService(
            this IServiceCollection services,
            XIdentityServiceConfiguration configuration,
            ServiceLifetime lifeTime = ServiceLifetime.Singleton
        )
        {
            services.AddIdentityService(configuration, lifeTime);
        }

        public static void AddXTokenProvider<T>(
            this IServiceCollection services,
            ServiceLifetime lifetime = ServiceLifetime.Singleton
        )
        where T : IXTokenProvider
        {
            Console.WriteLine("IdentityService: Add Custom Token Provider ...");
            // Call this before AddXIdentityService so that AddIdentityService's lookup can find
            // the registration and skip adding XInMemoryTokenProvider.
            services.Add(
                new ServiceDescriptor(
                    typeof(IXTokenProvider),
                    typeof(T),
                    lifetime
                )
            );
        }

        public static void UseXIdentityService(
            this IApplicationBuilder app
        )
        {
            // Adds only the authentication middleware; it must sit before authorization and
            // endpoint mapping in the pipeline so that User is populated for them.
            app.UseAuthentication();
        }

        private static void AddIdentityService(
            this IServiceCollection services,
            XIdentityServiceConfiguration config,
            ServiceLifetime lifeTime = ServiceLifetime.Singleton
        )
        {
            // The configuration is always a singleton, whatever lifeTime says; lifeTime applies
            // only to the three provider registrations below.
            services.AddSingleton(config);

            // "token" becomes the default scheme, so every authentication starts at the JWT
            // handler and reaches introspection only by forwarding.
            var authenticationBuilder = services.AddAuthentication(
                XAuthenticationScheme.XToken.GetStringValue()
            );

            authenticationBuilder.AddJwtBearer(
                authenticationScheme: XAuthenticationScheme.XToken.GetStringValue(),
                configureOptions: (
                    options =>
                    {
                        options.Authority = config.Authority;
                        // Tokens are accepted only for this API: the audience must be the API name.
                        options.Audience = config.ApiName;
                        options.TokenValidationParameters.ValidateAudience = true;
                        // Only tokens whose typ header is at+jwt pass, so a JWT typed plainly as
                        // JWT is rejected.
                        options.TokenValidationParameters.ValidTypes = new[] { "at+jwt" };
                        // Claims keep their raw names (sub, unique_name, role, email), as they do
                        // on the introspection path and as XUserClaimsInfoDto reads them.
                        options.MapInboundClaims = false;
                        // User.Identity.Name and role checks read the raw name and role claims,
                        // because claim mapping is turned off.
                        options.TokenValidationParameters.NameClaimType = "name";
                        options.TokenValidationParameters.RoleClaimType = "role";

                        // if token does not contain a dot, it is a reference token, forward it to introspection
                        options.ForwardDefaultSelector = (context =>
                        {
                            var jwtScheme = XAuthenticationScheme.XToken.GetStringValue();
                            // Finds the token the same way as the introspection TokenRetriever
                            // does: the Authorization Bearer header first, then the access_token
                            // query parameter.
                            var token = TokenRetrieval.FromAuthorizationHeader("Bearer").Invoke(context.Request)
                                ?? TokenRetrieval.FromQueryString("access_token").Invoke(context.Request);

                            var scheme = jwtScheme;
                            // A three-part abc.def.ghi stays on "token", while a handle with no
                            // dot goes to "introspection"; with no token at all the request stays
                            // on "token".
                            if (token != null && !token.Contains("."))
                            {
                                scheme = XAuthenticationScheme.XIntrospection.GetStringValue();
                            }
                            return scheme;
                        });
                    }
                )
            );

            authenticationBuilder.AddOAuth2Introspection(
                authenticationScheme: XAuthenticationScheme.XIntrospection.GetStringValue(),
                configureOptions: (
                    (options) =>
                    {
                        options.Authority = config.Authority;

                        // The introspection handler identifies itself to the authority with
                        // ApiName as the client id and ClientSecret from the configuration.
                        options.ClientId = config.ApiName;
                        options.ClientSecret = config.ClientSecret;

                        options.TokenRetriever = ((req =>
                        {
                            var token = TokenRetrieval.FromAuthorizationHeader("Bearer").Invoke(req)
                                    ?? TokenRetrieval.FromQueryString("access_token").Invoke(req);

                            return token;
                        }
                        ));
                    }
                )
            );

            // Registered as a singleton regardless of lifeTime, alongside any other
            // IAuthorizationHandler registrations.
            services.AddSingleton<IAuthorizationHandler, RequiredRolesHandler>();

            // Register Services
            Console.WriteLine("IdentityService: register Authorization Handlers  ...");

            services.Add(
                new ServiceDescriptor(
                    typeof(IXIdentityProvider),
                    typeof(XIdentityProvider),
                    lifeTime
                )
            );
            Console.WriteLine("IdentityService: Register IdentityProvider ...");

            IXTokenProvider customTokenProvider = null;
            try
            {
                // Any exception from the lookup is swallowed and leaves customTokenProvider null,
                // so the fallback below runs.
                customTokenProvider = services.GetRegisteredService<IXTokenProvider>();
            }
            catch
            {
            }

            if(customTokenProvider.IsNull())
            {
                Console.WriteLine("IdentityService: there is no Custom Token Provider, Adding InMemoryTokenProvider instead ...");
                // Uses the same lifeTime as the other providers: with the Singleton default one
                // instance serves the whole application, and with Scoped each request scope gets
                // its own.
                services.Add(
                    new ServiceDescriptor(
                        typeof(IXTokenProvider),
                        typeof(XInMemoryTokenProvider),
                        lifeTime
                    )
                );
            }

            services.Add(
                new ServiceDescriptor(
                    typeof(IXSecurityProvider),
                    typeof(XSecurityProvider),
                    lifeTime
                )
            );
            Console.WriteLine("IdentityService: Register Security Provider ...");
        }
    }
}
