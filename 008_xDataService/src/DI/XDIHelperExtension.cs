/*
 * Registers and starts up an EF Core and GraphQL data service for an ASP.NET Core app. Settings
 * are bound from a configuration section, and each database's seed items are re-read as JSON and
 * written back into the bound object before it is stored as a singleton. AddXDatabase reuses that
 * singleton, or binds and registers it, and checks the descriptor's name against the configured
 * databases. It then registers a DbContext and each repository by calling generic helper methods
 * through reflection. UseXDatabase later walks the same repositories on the built app, running
 * each seeder to completion and mounting GraphQL endpoints inside a temporary service scope.
 */
using GraphQL.Server;
using GraphQL.Server.Ui.Playground;
using GraphQL.Server.Ui.Voyager;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using xCommons.Extensions;
using xCommons.Helpers;
using xDataService.Configuration;
using xDataService.Constants;
using xDataService.Db;
using xDataService.Extensions;
using xDataService.Helpers;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using Microsoft.AspNetCore.WebSockets;
using xExceptions.Constants;

#pragma warning disable IDE0060
// ReSharper disable once CheckNamespace
namespace xDataService.DI
{
    /// <summary>
    /// Extension Container For Preconfigured Methods.
    /// </summary>
    public static class XDIHelperExtension
    {
        #region Fields (Private)

        /// <summary>
        /// Prefix that Log puts in front of every console message.
        /// </summary>
        private static string XLogTag = "xDataService";

        #endregion Fields (Private)

        #region Methods (Public)

        /// <summary>
        /// Binds the section, then for each database replaces SeedItems entries with lists parsed
        /// from that database's SeedItems subsection as JSON, keyed by entity name, so each
        /// entity's items end up as List&lt;object&gt; taken from the JSON rather than from the
        /// binder.
        /// </summary>
        public static XDataServiceConfiguration GetXDataServiceConfiguration(this IConfiguration source)
        {
            var dataServiceSection = source.GetSection(ConfigurationNodeNames.DATA_SERVICE_NODE);
            var dataServiceConfiguration = dataServiceSection.Get<XDataServiceConfiguration>();

            if (!dataServiceConfiguration.IsNull() && dataServiceConfiguration.Databases.HasChild())
            {
                dataServiceConfiguration.Databases.ToList().ForEach(db =>
                {
                    // For a database keyed "Main" the path is the node constant followed by
                    // ":Databases:Main:SeedItems".
                    var dataServiceSectionPath = $"{ConfigurationNodeNames.DATA_SERVICE_NODE}:Databases:{db.Key}:SeedItems";

                    /// Handle Different Kind Of Seeds
                    var sectionJson = source.GetSectionAsJson(dataServiceSectionPath);
                    var sectionDict = sectionJson.FromJSON<Dictionary<string, List<object>>>();

                    // Nothing is copied when the parsed dictionary is null or has no entries.
                    if (!sectionDict.IsNull() && sectionDict.Values.HasChild())
                    {
                        sectionDict.Keys.ToList().ForEach(entity =>
                        {
                            // The indexer adds the entity key or overwrites an existing one; this
                            // requires SeedItems on that database to be non-null.
                            dataServiceConfiguration.Databases[db.Key].SeedItems[entity] = sectionDict[entity];
                        });
                    }
                });
            }

            // Can be null when the section is absent, which callers check with IsNullOrDefault.
            return dataServiceConfiguration;
        }

        /// <summary>
        /// Registers the given x data service configuration.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="configuration">The configuration.</param>
        public static void AddXDataServiceConfiguration(this IServiceCollection source, IConfiguration configuration)
        {
            var dataServiceConfiguration = configuration.GetXDataServiceConfiguration();

            // A missing configuration is logged and passed to ExceptionExtensions.Throw with
            // InvalidConfiguration instead of being registered.
            if (dataServiceConfiguration.IsNullOrDefault())
            {
                Log($"Configurations Not Founded ...");
                ExceptionExtensions.Throw(XException.InvalidConfiguration, null);
            }

            // Registered as one shared instance, which AddXDatabase and UseXRepository look up
            // later.
            source.AddSingleton(dataServiceConfiguration);
        }

        /// <summary>
        /// Registers the given x data service configuration.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="configuration">The configuration.</param>
        public static void AddXDataServiceConfiguration(this IServiceCollection source, XDataServiceConfiguration configuration)
        {
            // Same check as the IConfiguration overload, for a configuration built in code.
            if (configuration.IsNullOrDefault())
            {
                Log($"Configurations Not Founded ...");
                ExceptionExtensions.Throw(XException.InvalidConfiguration, null);
            }

            source.AddSingleton(configuration);
        }

        /// <summary>
        /// Registers a new Database as Repository Source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="descriptor">The descriptor.</param>
        public static void AddXDatabase(this IServiceCollection source, IConfiguration configuration, XDatabaseDescriptor descriptor, ServiceLifetime lifeTime = ServiceLifetime.Scoped)
        {
            // A name is required because it must match a key under Databases further down.
            var isDescriptorValid = !descriptor.IsNullOrDefault() && !descriptor.Name.IsNullOrEmpty();

            if (!isDescriptorValid)
            {
                Log($"Invalid Database Descriptor ...");
                return;
            }

            // Unlike the configuration overloads, these failures only log and return, so nothing
            // is registered.
            var isValidNecessaryData = !source.IsNull() && !configuration.IsNull();
            if (!isValidNecessaryData)
            {
                Log($"Invalid Service Provider or Configuration ...");
                return;
            }

            // An already registered configuration is reused; only when none is found is it bound
            // from IConfiguration and added.
            var dataServiceConfiguration = source.GetRegisteredService<XDataServiceConfiguration>();

            if (dataServiceConfiguration.IsNullOrDefault())
            {
                dataServiceConfiguration = configuration.GetXDataServiceConfiguration();

                if (dataServiceConfiguration.IsNullOrDefault())
                {
                    Log($"DataService Configuration not provided ...");
                    return;
                }

                source.AddSingleton(dataServiceConfiguration);
            }

            // The descriptor's name must be one of the Databases keys: with keys {"Main"}, a
            // descriptor named "Main" passes, and any other name logs and returns before anything
            // is registered.
            var isValidDBConfiguration = !dataServiceConfiguration.Databases.IsNullOrDefault()
                && dataServiceConfiguration.Databases.HasChild() && dataServiceConfiguration.Databases.Keys.Contains(descriptor.Name);

            if (!isValidDBConfiguration)
            {
                Log($"Invalid Database Descriptor ...");
                return;
            }

            // Register XEntityRegisterarHandlerService
            source.AddSingleton<XEntityRegisterarHandlerService>();

            // Configure Descriptor
            descriptor.Configure(source);

            // Register Context
            if (!descriptor.Context.IsNull() && descriptor.Provider != XDbProviders.None && !descriptor.ConnectionString.IsNullOrEmpty())
            {
                // AddXDbContext gets the context type as its generic argument and the collection,
                // descriptor and lifetime as arguments; an exception is only logged, so
                // repositories are still registered.
                try
                {
                    XGenericHelper.InvokeGenericMethod(typeof(XDataServiceHelper), "AddXDbContext", descriptor.Context, new object[] { source, descriptor, lifeTime });

                    Log($"DbContext: {descriptor.Name} Registered Successfully ...");
                }
                catch (Exception ex)
                {
                    Log($"DbContext: {descriptor.Name} Registration failed due {ex.Message} ...");
                }
            }

            // Register Repositories
            if (!descriptor.Repositories.IsNull() && descriptor.Repositories.HasChild())
            {
                // Each repository gets the same lifetime as the context.
                descriptor.Repositories.ToList().ForEach(r => { source.AddXRepository(r, lifeTime); });
            }
        }

        /// <summary>
        /// Registers the given repository.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="descriptor">The descriptor.</param>
        public static void AddXRepository(this IServiceCollection source, XRepositoryDescriptor descriptor, ServiceLifetime lifeTime = ServiceLifetime.Scoped)
        {
            // The descriptor's generic arguments become the generic arguments of
            // XDataServiceHelper.AddXRepository, in the same order.
            var args = descriptor.GetType().GenericTypeArguments;

            // An exception is logged and swallowed, so AddXDatabase moves on to the next
            // repository.
            try
            {
                XGenericHelper.InvokeGenericMethod(typeof(XDataServiceHelper), "AddXRepository", args, new object[] { source, descriptor, lifeTime });

                Log($"Repository of: {descriptor.Entity}, Registered Successfully ...");
            }
            catch (Exception ex)
            {
                Log($"Repository of: {descriptor.Entity}, Registration failed due {ex.Message} ...");
            }
        }

        /// <summary>
        /// Runs on the built application; a null builder or invalid descriptor is logged and passed
        /// to Throw, then each repository goes to UseXRepository in list order.
        /// </summary>
        public static void UseXDatabase(this IApplicationBuilder source, XDatabaseDescriptor descriptor, bool isDevelopmentEnvironment = false)
        {
            var isValid = !source.IsNull() && descriptor.IsValid();

            if (!isValid)
            {
                Log($"Invalid Database Configuration ...");
                ExceptionExtensions.Throw(XException.InvalidArgs, null);
            }

            var hasRepositories = descriptor.HasRepositories();

            if (hasRepositories)
            {
                descriptor.Repositories.ToList().ForEach(r => { source.UseXRepository(r, isDevelopmentEnvironment); });
            }
        }

        public static void UseXRepository(this IApplicationBuilder source, XRepositoryDescriptor descriptor, bool isDevelopmentEnvironment = false)
        {
            Log($"Start Using Repository of: {descriptor.Entity}");

            // Ends up equal to isDevelopmentEnvironment; it decides whether UseXGraphQL gets the
            // playground flag.
            var withPlayground = false;

            /// Skip Playground If we are not on development environment
            if (isDevelopmentEnvironment)
            {
                withPlayground = true;
            }

#pragma warning disable CS8602

            // A scope lets scoped services be resolved outside a request, and the scope is
            // disposed at the end of the block.
            using (var scope = source.ApplicationServices.CreateScope())
            {
                var dataServiceConfiguration = scope.ServiceProvider.GetService<XDataServiceConfiguration>();

                // Without a registered configuration, neither seeding nor GraphQL setup runs.
                var isValidState = !dataServiceConfiguration.IsNullOrDefault();

                /// Start Seed Functionality ...
                if (isValidState)
                {
                    isValidState = descriptor.HasSeeder();

                    if (isValidState)
                    {
                        // A seeder that is not registered returns null and seeding is skipped
                        // without a log entry.
                        var autoSeeder = scope.ServiceProvider.GetService(descriptor.SeederService);

                        if (autoSeeder is not null)
                        {
                            // Seed is called dynamically and blocked on, so startup waits for it,
                            // and its exception propagates out of this method.
                            Log($"Start Seeding {descriptor.Entity} ...");
                            ((dynamic)autoSeeder).Seed().GetAwaiter().GetResult();
                        }
                    }

                    // isValidState is reused, so GraphQL setup depends only on the descriptor and
                    // not on whether seeding ran.
                    isValidState = descriptor.HasGraphSupport();
                    /// Start GraphQL Functionality ...

                    if (isValidState)
                    {
                        ///Configure GraphQL Middlewares
                        source.UseWebSockets();

                        // The resolved helper supplies the endpoint path through GetGraphQLPath,
                        // and a null base path becomes "".
                        var graphTypeHelper = scope.ServiceProvider.GetService(descriptor.GraphTypeHelperService);

                        if (graphTypeHelper is not null)
                        {
                            var graphqlPath = $"{((dynamic)graphTypeHelper).GetGraphQLPath()}";
                            var graphqlBasePath = dataServiceConfiguration.GraphQLBasePath ?? "";

                            // These eight types, in this order, become UseXGraphQL's generic
                            // parameters, and the builder, base path, path and playground flag are
                            // its arguments.
                            XGenericHelper.InvokeGenericMethod(typeof(XDataServiceHelper), "UseXGraphQL", new Type[]
                            {
                                descriptor.Entity,
                                descriptor.Key,

                                descriptor.GraphType,
                                descriptor.GraphTypeKey,
                                descriptor.GraphQuery,
                                descriptor.GraphTypeHelperService,
                                descriptor.GraphTypeHelperImplementation,
                                descriptor.GraphSchema
                            }, new object[] { source, graphqlBasePath, graphqlPath, withPlayground });

                            Log($"Register GraphQL: {graphqlPath}");
                        }
                    }
                }
            }

#pragma warning restore CS8602
        }

        #endregion Methods (Public)

        #region Methods (Private)

        /// <summary>
        /// Writes lines such as "xDataService =&gt; DbContext: Main Registered Successfully ..." to
        /// the console.
        /// </summary>
        private static void Log(string message)
        {
            Console.WriteLine($"{XLogTag} => {message}");
        }

        #endregion Methods (Private)
    }
}
