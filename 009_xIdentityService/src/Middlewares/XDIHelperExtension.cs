/*
 * Wires the X proxy into dependency injection and the request pipeline, with settings taken from a
 * fixed configuration section. The server registration stores the settings as a singleton and sets
 * up a named HttpClient around one shared handler. The client registration stores the settings
 * alongside XProxyHelper as IXProxyHelper. Every overload taking an XProxyConfiguration throws the
 * InvalidConfiguration exception when it is null, and the IConfiguration overloads funnel into
 * those.
 */
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Extensions;
using xExceptions.Constants;
using xIdentityService.Configuration;
using xIdentityService.Constants;
using xIdentityService.Interfaces;
using xIdentityService.Providers;

namespace xIdentityService.Middlewares
{
    public static class XDIHelperExtension
    {
        public static XProxyConfiguration GetXProxyConfiguration(this IConfiguration config)
        {
            var configurationSection = config.GetSection(ConfigurationNodeNames.XPROXY_CONFIGURATION_NODE_NAME);
            // The configuration binder returns null when the section is absent, and the callers
            // below turn that null into an exception.
            return configurationSection.Get<XProxyConfiguration>();
        }

        public static void AddXProxyHttpHandler(this IServiceCollection services,
                    IConfiguration configuration, HttpClientHandler httpHandler = null)
        {
            var configModel = configuration.GetXProxyConfiguration();

            if (configModel == null || configModel.IsNull())
            {
                throw ExceptionExtensions.ToException(XException.InvalidConfiguration);
            }

            services.AddXProxyHttpHandler(configModel, httpHandler);
        }

        public static void AddXProxyHttpHandler(this IServiceCollection services,
                    XProxyConfiguration configuration, HttpClientHandler httpHandler = null)
        {
            if (configuration == null || configuration.IsNull())
            {
                throw ExceptionExtensions.ToException(XException.InvalidConfiguration);
            }

            if (httpHandler == null || httpHandler.IsNull())
            {
                // A caller-supplied handler is kept, but its AllowAutoRedirect is overwritten from
                // configuration on the next line.
                httpHandler = new HttpClientHandler();
            }

            httpHandler.AllowAutoRedirect = configuration.AllowAutoRedirect;

            // Consumers must ask the factory for "XProxyHttpClient" by name to get this handler as
            // the primary handler. The one handler is never rotated, so the factory never disposes it.
            services.AddHttpClient(XProxyConstants.XPROXY_HTTP_CLIENT).ConfigurePrimaryHttpMessageHandler(() =>
            {
                return httpHandler;
            }).SetHandlerLifetime(Timeout.InfiniteTimeSpan);
        }

        public static void AddXProxyServer(this IServiceCollection services,
                    IConfiguration configuration, HttpClientHandler httpHandler = null)
        {
            // There is no null check here, so a missing section reaches the typed overload below,
            // which throws.
            var configModel = configuration.GetXProxyConfiguration();

            services.AddXProxyServer(configModel, httpHandler);
        }

        public static void AddXProxyServer(this IServiceCollection services,
                    XProxyConfiguration configuration, HttpClientHandler httpHandler = null)
        {
            if (configuration == null || configuration.IsNull())
            {
                throw ExceptionExtensions.ToException(XException.InvalidConfiguration);
            }

            // The configuration is registered as an instance. Calling both AddXProxyServer and
            // AddXProxyClient adds it twice, and a single resolution then gets the last one.
            services.AddSingleton(configuration);
            services.AddXProxyHttpHandler(configuration, httpHandler);
        }

        public static void AddXProxyClient(this IServiceCollection services, IConfiguration configuration)
        {
            var configModel = configuration.GetXProxyConfiguration();
            services.AddXProxyClient(configModel);
        }

        public static void AddXProxyClient(this IServiceCollection services, XProxyConfiguration configuration)
        {
            if (configuration == null || configuration.IsNull())
            {
                throw ExceptionExtensions.ToException(XException.InvalidConfiguration);
            }

            services.AddSingleton(configuration);
            // With a singleton lifetime, one helper instance serves every request.
            services.AddSingleton<IXProxyHelper, XProxyHelper>();
        }

        public static void UseXProxy(this IApplicationBuilder app)
        {
            // The middleware's position in the pipeline follows where this call sits relative to
            // the other Use calls.
            app.UseMiddleware<XProxyMiddleware>();
        }
    }
}
