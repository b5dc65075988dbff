/*
 * Describes one named database: its provider, connection string, settings object, optional context
 * type and repository descriptors. The settings come from one of three places: the
 * XDataServiceConfiguration registered in a service collection, IConfiguration, or a provider and
 * connection string given directly. The first two pick the Databases entry whose key equals Name
 * and pass it to the overload that takes a settings object. The generic subclass fixes Context to
 * its XDbContext type argument.
 */
using MongoDB.Bson.Serialization.Conventions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using xCommons.Extensions;

using xDataService.Configuration;
using xDataService.Constants;
using xDataService.DI;
using xDataService.Interfaces;

namespace xDataService.Models
{
    public abstract class XDatabaseDescriptor : IXDatabaseDescriptor
    {
        public virtual string Name { get; set; }
        public virtual XDbProviders Provider { get; set; }
        public virtual string ConnectionString { get; set; }
        /// <summary>
        /// Null here; only the generic subclass fills it.
        /// </summary>
        public virtual Type Context { get; set; } = null;
        public virtual IList<XRepositoryDescriptor> Repositories { get; set; } = null;
        public virtual XDataBaseConfiguration Configuration { get; set; }
        public ConventionPack ConventionPacks { get; set; } = null;
        public Action<object> OptionsBuilder { get; set; } = null;

        public XDatabaseDescriptor(string name, IList<XRepositoryDescriptor> repositories = null)
        {
            this.Name = name;
            this.Repositories = repositories;
        }

        /// <summary>
        /// Leaves everything unchanged in four cases: Name is empty, no XDataServiceConfiguration
        /// is found, no Databases key equals Name exactly, or the matching entry is null or
        /// default. Case matters in the key match, so Main does not match main.
        /// </summary>
        public void Configure(IServiceCollection services)
        {
            if(this.Name.IsNullOrEmpty())
            {
                return;
            }

            var serviceConfiguration = services.GetRegisteredService<XDataServiceConfiguration>();
            var exist = !serviceConfiguration.IsNullOrDefault()
                     && serviceConfiguration.Databases.HasChild()
                     && serviceConfiguration.Databases.Keys.Any(k => k == this.Name);

            if(!exist)
            {
                return;
            }

            var configuration = serviceConfiguration.Databases[this.Name];
            exist = !configuration.IsNullOrDefault();
            if(!exist)
            {
                return;
            }

            this.Configure(configuration);
        }

        /// <summary>
        /// Makes the same checks as the service-collection overload, but reads the settings from
        /// IConfiguration instead.
        /// </summary>
        public void Configure(IConfiguration configuration)
        {
            if(this.Name.IsNullOrEmpty())
            {
                return;
            }

            var serviceConfiguration = configuration.GetXDataServiceConfiguration();
            var exist = !serviceConfiguration.IsNullOrDefault()
                     && serviceConfiguration.Databases.HasChild()
                     && serviceConfiguration.Databases.Keys.Any(k => k == this.Name);

            if(!exist)
            {
                return;
            }

            var database = serviceConfiguration.Databases[this.Name];
            exist = !database.IsNullOrDefault();
            if(!exist)
            {
                return;
            }

            this.Configure(database);
        }

        /// <summary>
        /// Has no null check of its own; the two lookup overloads only call it with a non-null
        /// entry.
        /// </summary>
        public void Configure(XDataBaseConfiguration configuration)
        {
            this.Configuration = configuration;
            this.Provider = configuration.Provider;
            this.ConnectionString = configuration.ConnectionString;
        }

        /// <summary>
        /// Builds a new settings object so that Configuration agrees with Provider and
        /// ConnectionString.
        /// </summary>
        public void Configure(XDbProviders provider, string connectionString)
        {
            this.Provider = provider;
            this.ConnectionString = connectionString;
            this.Configuration = new XDataBaseConfiguration
            {
                Provider = provider,
                ConnectionString = connectionString
            };
        }
    }

    public abstract class XDatabaseDescriptor<TContext> : XDatabaseDescriptor, IXDatabaseDescriptor<TContext>
        where TContext : Db.XDbContext
    {
        /// <summary>
        /// Context is set after the base constructor has stored the name and repositories.
        /// </summary>
        public XDatabaseDescriptor(string name, IList<XRepositoryDescriptor> repositories = null)
            : base(name, repositories)
        {
            this.Context = typeof(TContext);
        }
    }
}
