/*
 * Startup helpers for hosts. AddXAppConfiguration binds settings; AddXCors and UseXCors share one
 * named policy; AddXSwagger and UseXSwagger share the v1 document path; GetSectionAsJson renders a
 * configuration section as JSON text. The Add methods return the collection for chaining, and the
 * Use methods add pipeline steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Linq;
using xCommons.Configurations;
using xCommons.Providers;

namespace xCommons.Extensions
{
    /// <summary>
    /// Registrations and pipeline steps of the program.
    /// </summary>
    public static class XServiceExtensions
    {
        public const string APP_CONFIGURATION_NODE = "AppConfiguration";
        /// <summary>
        /// Ties the policy added by AddXCors to UseXCors; both must use this name.
        /// </summary>
        public const string CORS_POLICY_NAME = "XCorsPolicy";

        /// <summary>
        /// The registered T, or null when T is not registered.
        /// </summary>
        public static T GetRegisteredService<T>(this IServiceCollection services) where T : class
        {
            // The last registration wins, matching how the container resolves a single service.
            var descriptor = services.LastOrDefault(d => d.ServiceType == typeof(T));
            if (descriptor.IsNull())
            {
                return null;
            }
            // An instance registered directly comes back without building a container.
            if (descriptor.ImplementationInstance is T instance)
            {
                return instance;
            }
            // Otherwise a temporary provider builds the service; that provider, and any singleton
            // it creates, is separate from the application's container.
            using var provider = services.BuildServiceProvider();
            return provider.GetService<T>();
        }

        /// <summary>
        /// The configuration below sectionPath as JSON, with numbered children as arrays; null when
        /// the section is absent.
        /// </summary>
        public static string GetSectionAsJson(this IConfiguration config, string sectionPath)
        {
            var section = config.GetSection(sectionPath);
            return section.Exists() ? ToJToken(section).ToString() : null;
        }

        private static JToken ToJToken(IConfigurationSection section)
        {
            var children = section.GetChildren().ToList();
            // A section without children is a leaf and becomes its string value, which may be
            // null.
            if (!children.HasChild())
            {
                return new JValue(section.Value);
            }
            // Children keyed only by numbers become an array ordered numerically, so key 10
            // follows 9 rather than 1.
            if (children.All(c => int.TryParse(c.Key, out _)))
            {
                return new JArray(children.OrderBy(c => int.Parse(c.Key)).Select(ToJToken));
            }
            return new JObject(children.Select(c => new JProperty(c.Key, ToJToken(c))));
        }

        public static IServiceCollection AddXCommons(this IServiceCollection services)
        {
            // One validation provider instance serves the whole application.
            services.AddSingleton<XValidationProvider>();
            return services;
        }

        /// <summary>
        /// Binds the section "AppConfiguration"; without it, defaults apply.
        /// </summary>
        public static IServiceCollection AddXAppConfiguration(this IServiceCollection services, IConfiguration configuration)
        {
            var appConfiguration = configuration.GetSection(APP_CONFIGURATION_NODE).Get<XAppConfiguration>() ?? new XAppConfiguration();
            // One bound instance is shared; it is not refreshed if the configuration changes
            // later.
            services.AddSingleton(appConfiguration);
            return services;
        }

        public static IServiceCollection AddXCors(this IServiceCollection services, string[] allowedOrigins)
        {
            // Null origins become an empty list, which allows no cross-origin request; listed
            // origins may use any header and method.
            services.AddCors(options => options.AddPolicy(CORS_POLICY_NAME, policy =>
                policy.WithOrigins(allowedOrigins ?? new string[0]).AllowAnyHeader().AllowAnyMethod()));
            return services;
        }

        public static IApplicationBuilder UseXCors(this IApplicationBuilder app) => app.UseCors(CORS_POLICY_NAME);

        /// <summary>
        /// One document, v1, with the XML comments of swaggerGenXmlfilepath when that file exists.
        /// </summary>
        public static IServiceCollection AddXSwagger(this IServiceCollection services, IConfiguration configuration, string swaggerGenXmlfilepath = null)
        {
            services.AddSwaggerGen(options =>
            {
                // The title is the entry assembly's name.
                options.SwaggerDoc("v1", new OpenApiInfo { Title = Assembly.GetEntryAssembly()?.GetName().Name, Version = "v1" });
                // A missing XML file is skipped instead of failing at startup.
                if (!swaggerGenXmlfilepath.IsNullOrEmpty() && File.Exists(swaggerGenXmlfilepath))
                {
                    options.IncludeXmlComments(swaggerGenXmlfilepath);
                }
            });
            return services;
        }

        public static IApplicationBuilder UseXSwagger(this IApplicationBuilder app)
        {
            app.UseSwagger();
            // This is the path where UseSwagger serves the document that AddXSwagger names v1.
            app.UseSwaggerUI(options => options.SwaggerEndpoint("/swagger/v1/swagger.json", "v1"));
            return app;
        }

        /// <summary>
        /// API versioning with 1.0 assumed where a request or controller names no version.
        /// </summary>
        public static IServiceCollection AddXApiV1Versioning(this IServiceCollection services)
        {
            services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.AssumeDefaultVersionWhenUnspecified = true;
                // Responses report the supported versions in headers.
                options.ReportApiVersions = true;
            });
            return services;
        }
    }
}
