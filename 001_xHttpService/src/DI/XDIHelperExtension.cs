/*
 * Registers the HTTP service with a dependency injection container. Settings are read from the
 * section named in ConfigurationNodeNames, bound to XHttpServiceConfiguration and added as a
 * singleton. A null result is replaced by a default instance. AddXHttpService adds settings only
 * when none are registered yet, then adds XHttpProvider as the singleton IXHttpProvider.
 */
namespace xHttpService.DI
{
    #region Using Directives

    using System;
    
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    using xCommons.Extensions;

    using xHttpService.Configurations;
    using xHttpService.Interfaces;
    using xHttpService.Providers;

    #endregion

    public static class XDIHelperExtension
    {
        public static XHttpServiceConfiguration GetXHttpServiceConfiguration(
            this IConfiguration configuration
        )
        {

            var section = configuration.GetSection(Constants.ConfigurationNodeNames.HTTP_SERVICE_NODE_NAME);
            // Get returns null when the section is missing or empty, and the null branch in the
            // overload below handles that case.
            var result = section.Get<XHttpServiceConfiguration>();

            return result;
        }

        public static void AddXHttpServiceConfiguration(
            this IServiceCollection services,
            IConfiguration configuration
        )
        {
            var serviceConfiguration = GetXHttpServiceConfiguration(configuration);

            AddXHttpServiceConfiguration(services, serviceConfiguration);
        }

        public static void AddXHttpServiceConfiguration(
            this IServiceCollection services,
            XHttpServiceConfiguration configuration
        )
        {
            if (configuration.IsNull())
            {
                Console.WriteLine("xHttpService: there is no provided configurations, using default ...");
                configuration = new XHttpServiceConfiguration();
            }

            // The instance itself is registered, so every consumer shares this one settings
            // object.
            services.AddSingleton(configuration);
        }

        public static void AddXHttpService(
            this IServiceCollection services,
            IConfiguration configuration
        )
        {
            // Settings are added only when GetRegisteredService finds none, so settings registered
            // earlier are kept.
            if (services.GetRegisteredService<XHttpServiceConfiguration>().IsNull())
            {
                services.AddXHttpServiceConfiguration(configuration);
            }

            services.AddSingleton<IXHttpProvider, XHttpProvider>();
        }

        public static void AddXHttpService(
            this IServiceCollection services,
            XHttpServiceConfiguration configuration
        )
        {

            // This is the same check as the IConfiguration overload, and a null configuration
            // passed here becomes a default instance.
            if (services.GetRegisteredService<XHttpServiceConfiguration>().IsNull())
            {
                services.AddXHttpServiceConfiguration(configuration);
            }

            services.AddSingleton<IXHttpProvider, XHttpProvider>();
        }
    }
}
