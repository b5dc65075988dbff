/*
 * Describes one database registration: its name, provider, context type, connection string,
 * configuration object, attached repository descriptors, a MongoDB convention pack and an untyped
 * options callback. Four Configure overloads accept a service collection, an IConfiguration, a
 * configuration object, or a provider with a connection string. The generic variant binds the
 * descriptor to an XDbContext subclass and adds no members.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson.Serialization.Conventions;
using System;
using System.Collections.Generic;
using xDataService.Configuration;
using xDataService.Constants;
using xDataService.Models;

namespace xDataService.Interfaces
{
    public interface IXDatabaseDescriptor
    {
        string Name { get; set; }
        XDbProviders Provider { get; set; }
        Type Context { get; set; }
        string ConnectionString { get; set; }
        XDataBaseConfiguration Configuration { get; set; }

        IList<XRepositoryDescriptor> Repositories { get; set; }

        ConventionPack ConventionPacks { get; set; }

        Action<object> OptionsBuilder { get; set; }

        void Configure(IServiceCollection services);
        void Configure(IConfiguration configuration);
        void Configure(XDataBaseConfiguration configuration);
        void Configure(XDbProviders provider, string connectionString);
    }

    public interface IXDatabaseDescriptor<TContext> : IXDatabaseDescriptor where TContext : Db.XDbContext { }
}
