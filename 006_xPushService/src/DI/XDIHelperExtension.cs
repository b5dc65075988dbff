using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Extensions;
using xExceptions.Constants;
using xPushService.Configurations;
using xPushService.Constants;
using xPushService.Helpers;
using xPushService.Models;
using xPushService.Providers;

namespace xPushService.DI
{
    public static class XDIHelperExtension
    {
        #region Public methods

        public static XPushServiceConfiguration GetXPushServiceConfiguration(this IConfiguration config)
        {
            // This returns null when the section is absent, and AddPushService then rejects it.
            return config.GetSection(XPushServiceConstants.XConfigurationNodes.XPushServiceConfiguration).Get<XPushServiceConfiguration>();
        }

        public static void AddXPushServiceHelper(this IServiceCollection services, XPushServiceHelper helper)
        {
            if (helper.IsNull())
            {
                Log("AddXPushServiceHelper failed, helper not provided ...");
                throw XException.InvalidArgs.ToException();
            }

            services.AddSingleton(helper);
        }

        public static void AddXPushService(this IServiceCollection services, IConfiguration config, ServiceLifetime lifeTime = ServiceLifetime.Scoped)
        {
            AddPushService(services, GetXPushServiceConfiguration(config), lifeTime);
        }

        public static void AddXPushService(this IServiceCollection services, XPushServiceConfiguration config, ServiceLifetime lifeTime = ServiceLifetime.Scoped)
        {
            AddPushService(services, config, lifeTime);
        }

        public static void UseXPushService(this IApplicationBuilder app, XPushServiceHelper helper)
        {
            var hasHelper = !helper.IsNull();

            if (!hasHelper)
            {
                Log("AddXPushServiceHelper failed, helper not provided ...");
                throw XException.InvalidArgs.ToException();
            }

            using var serviceScope = app.ApplicationServices.CreateScope();

            // AddXPushService must have run first. Otherwise this resolves to null and
            // InvalidConfiguration is thrown.
            var config = serviceScope.ServiceProvider.GetService<XPushServiceConfiguration>();

            // A base route made only of whitespace counts as missing.
            var hasConfig = (!config.IsNull() && !config.BaseRoute.IsNullOrEmpty() && !config.BaseRoute.Trim().IsNullOrEmpty());

            if (!hasConfig)
            {
                Log("AddXPushServiceHelper failed, Configuration not provided ...");
                throw XException.InvalidConfiguration.ToException();
            }

            // This writes back into the singleton instance registered by AddXPushService, so later
            // consumers of the configuration see the normalised route.
            config.BaseRoute = config.BaseRoute.ToNormalString();

            // The base route always starts with a slash. For example, "push" becomes "/push", so a
            // hub with route "chat" maps to "/push/chat".
            if (!config.BaseRoute.StartsWith("/"))
            {
                config.BaseRoute = $"/{config.BaseRoute}";
            }

            var hubRoutes = new List<string>();

            // Each hub type is known only at run time, so the generic endpoint-routing
            // MapHub<THub>(endpoints, pattern) is found by reflection and closed over that type.
            // SingleOrDefault throws if more than one two-parameter MapHub exists, and finding
            // none raises ActionFailed. UseRouting must have run before this call.
            app.UseEndpoints(routes =>
            {
                helper.GetHubs().ForEach(hubDescriptor =>
                {
                    var route = $"{config.BaseRoute}/{hubDescriptor.Route}";

                    hubRoutes.Add(route);

                    #region Reflection MapHub method and invoke reflection MapHub

                    try
                    {
                        var routesType = typeof(HubEndpointRouteBuilderExtensions);

                        var method = routesType.GetMethods().SingleOrDefault(m => m.Name == "MapHub" && m.GetParameters().Length == 2);

                        if (method.IsNull())
                        {
                            throw XException.ActionFailed.ToException();
                        }

                        var arguments = new object[] { routes, route };

                        var genericMethod = method.MakeGenericMethod(hubDescriptor.Hub);

                        // An exception thrown inside MapHub arrives wrapped in a
                        // TargetInvocationException.
                        genericMethod.Invoke(null, arguments);

                        Log($"Register {hubDescriptor.Hub} Hub: {route}");
                    }
                    catch
                    {
                        throw;
                    }

                    #endregion Reflection MapHub method and invoke reflection MapHub
                });
            });
        }

        #endregion Public methods

        #region Private methods

        private static void Log(string message)
        {
            Console.WriteLine($"{XLogTag} => {message}");
        }

        private static void AddPushService(IServiceCollection services, XPushServiceConfiguration config, ServiceLifetime lifeTime)
        {
            // All three checks below throw this one exception instance.
            var ex = XException.InvalidArgs.ToException();

            var hasServices = !services.IsNull();

            if (!hasServices)
            {
                Log("AddXPushServiceHelper failed, services not provided ...");
                throw ex;
            }

            var hasConfig = !config.IsNull();

            if (!hasConfig)
            {
                Log("AddXPushServiceHelper failed, configuration not provided ...");
                throw ex;
            }

            var hasLifeTime = !lifeTime.IsNull();

            if (!hasLifeTime)
            {
                Log("AddXPushServiceHelper failed, lifetime not provided ...");
                throw ex;
            }

            services.AddSingleton(config);

            var signalBuilder = services.AddSignalR(options =>
                {
                    options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                    options.ClientTimeoutInterval = TimeSpan.FromSeconds(30);
                });

            // Every client-callable hub method ends with a CancellationToken, which SignalR supplies
            // by itself only for streaming methods. As a registered service type it becomes a
            // server-side argument, which SignalR fills with this CancellationToken.None, so the
            // methods get a token that never cancels and clients call them without it. This holds only for parameters without a default value,
            // so the hubs declare the token without one.
            services.AddSingleton(typeof(CancellationToken), CancellationToken.None);

            #region Add NewtonsoftJsonProtocol and XPushSerciceUserNameProvider

            signalBuilder.AddNewtonsoftJsonProtocol(options =>
                {
                    // Cyclic object graphs are serialised with the loop skipped instead of
                    // failing. Property names go out camelCased, so UserName is sent as userName.
                    options.PayloadSerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
                    options.PayloadSerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
                });

            // This is registered after AddSignalR so that this provider, not the default one, is
            // resolved. It supplies the user id that Clients.User targets.
            services.AddSingleton<IUserIdProvider, XPushServiceUserNameProvider>();

            if (config.AddSupportMessageProtocol)
            {
                // MessagePack is added alongside JSON, and each client negotiates which one it
                // uses.
                signalBuilder.AddMessagePackProtocol();
            }

            #endregion Add NewtonsoftJsonProtocol and XPushSerciceUserNameProvider
        }

        #endregion Private methods

        #region Properties

        private static string XLogTag = "XPushService";

        #endregion Properties
    }
}
