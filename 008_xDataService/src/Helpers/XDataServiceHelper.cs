/*
 * Registers data-access services in an ASP.NET Core dependency-injection container and wires
 * GraphQL endpoints into the request pipeline. AddXDbContext reads a database descriptor and
 * either sets up an EF Core provider for a context type or registers MongoDB class maps. For the
 * four relational providers it then adds a unit-of-works service for the same context. The
 * AddXRepository overloads each validate a descriptor, then add its optional pieces in a fixed
 * order (key generator, events, GraphQL, repository, seeder), all with the caller's lifetime.
 * UseXGraphQL maps the schema's endpoints, and RegisterAllEntities scans loaded assemblies so EF
 * Core applies their entity configurations.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GraphQL.Execution;
using GraphQL.Server;
using GraphQL.Server.Ui.Playground;
using GraphQL.Server.Ui.Voyager;
using GraphQL.Types;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MySql.EntityFrameworkCore.Extensions;
using MySql.EntityFrameworkCore.Infrastructure;
using xCommons.Extensions;
using xDataService.Constants;
using xDataService.Db;
using xDataService.Extensions;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using xModels.Base;
using static xExceptions.Constants.XException;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Oracle.EntityFrameworkCore;
using Oracle.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebSockets;

#endregion

namespace xDataService.Helpers
 {

  public static partial class XDataServiceHelper
   {

    /// <summary>
    /// Registers TContext in source using the provider named by the descriptor, with the given
    /// lifetime for both the context and any unit of works. Call it once per context type during
    /// startup, before the container is built. For example, a valid descriptor with Provider SQLite
    /// adds the SQLite provider services, registers TContext through UseSqlite, and then adds
    /// IXUnitOfWorks&lt; TContext &gt;. With Provider MongoDB, no DbContext and no unit of works
    /// are registered; only the BSON class maps and conventions are set up. A provider value that
    /// matches no case registers nothing.
    /// </summary>
    public static void AddXDbContext< TContext >( IServiceCollection  source,
                                                  XDatabaseDescriptor databaseDescriptor,
                                                  ServiceLifetime     lifetime = ServiceLifetime.Scoped )
     where TContext : XDbContext
     {
      // Both checks must pass. If either fails, InvalidArgs.Throw is reached before the switch, so
      // nothing has been added to source at that point.
      var cnd = databaseDescriptor.IsValid() && databaseDescriptor.HasProvider();
      if ( !cnd )
       InvalidArgs.Throw( null );

      // Each relational case first adds the provider's own EF Core services and then registers
      // TContext. AddDbContext's lambda captures the descriptor itself, so ConnectionString and
      // OptionsBuilder are read when the options are built, not at this call.
      switch ( databaseDescriptor.Provider )
       {
        case XDbProviders.MySQL:
         {
          // AddEntityFrameworkMySQL puts the MySQL provider's internal services into the
          // application container, alongside the context registration made on the next line.
          source.AddEntityFrameworkMySQL();
          // OptionsBuilder is stored untyped on the descriptor and cast here to the MySQL builder
          // action. If it holds an action meant for another provider, the cast throws
          // InvalidCastException when the options are built, not when this method runs. A null
          // value casts to null without error.
          source.AddDbContext< TContext >( cfg => cfg.UseMySQL( databaseDescriptor.ConnectionString,
                                                                ( Action< MySQLDbContextOptionsBuilder > ) databaseDescriptor.OptionsBuilder ),
                                           lifetime );
          break;
         }

        // SQLite follows the same pattern as MySQL. Here OptionsBuilder must be an Action<
        // SqliteDbContextOptionsBuilder > or null for the cast on the next statement to succeed.
        case XDbProviders.SQLite:
         {
          source.AddEntityFrameworkSqlite();
          source.AddDbContext< TContext >( cfg => cfg.UseSqlite( databaseDescriptor.ConnectionString,
                                                                 ( Action< SqliteDbContextOptionsBuilder > ) databaseDescriptor.OptionsBuilder ),
                                           lifetime );
          break;
         }

        // Oracle follows the same pattern. The descriptor's OptionsBuilder must hold an Action<
        // OracleDbContextOptionsBuilder > or null, otherwise the cast throws when the options are
        // built.
        case XDbProviders.Oracle:
         {
          source.AddEntityFrameworkOracle();
          source.AddDbContext< TContext >( cfg => cfg.UseOracle( databaseDescriptor.ConnectionString,
                                                                 ( Action< OracleDbContextOptionsBuilder > ) databaseDescriptor.OptionsBuilder ),
                                           lifetime );
          break;
         }

        // SQL Server follows the same pattern. The descriptor's OptionsBuilder must hold an
        // Action< SqlServerDbContextOptionsBuilder > or null for the cast to succeed.
        case XDbProviders.SQLServer:
         {
          source.AddEntityFrameworkSqlServer();
          source.AddDbContext< TContext >( cfg => cfg.UseSqlServer( databaseDescriptor.ConnectionString,
                                                                    ( Action< SqlServerDbContextOptionsBuilder > ) databaseDescriptor.OptionsBuilder ),
                                           lifetime );
          break;
         }
        // MongoDB has no DbContext, so this case configures the driver's process-wide BSON mapping
        // instead, and TContext and lifetime play no part. The driver keeps one class map per
        // type. Running this case a second time in the same process registers XBaseEntity< Guid >
        // again, which RegisterClassMap rejects.
        case XDbProviders.MongoDB:
         {
          // Conventions are looked up when a class map is auto-mapped, so they are registered
          // before the four base maps below, which are auto-mapped inside RegisterClassMap.
          // The filter admits every type whose FullName is set; types that report a null full
          // name, such as generic type parameters, are left out.
          if ( databaseDescriptor.HasConventionPacks() )
           ConventionRegistry.Register( "ConventionPacks",
                                        databaseDescriptor.ConventionPacks,
                                        type => !type.FullName.IsNullOrEmpty() );
          // Each closed generic XBaseEntity< T > is a separate type, so the base entity is mapped
          // once for each supported key type: Guid, int, long and string. Entities with any other
          // key type get no base map from here. Derived entity classes pick these maps up for
          // their inherited members when they are auto-mapped.
          BsonClassMap.RegisterClassMap< XBaseEntity< Guid > >( cm =>
                                                                 {
                                                                  // AutoMap maps the public members under the
                                                                  // registered conventions. It comes first, so that
                                                                  // MapIdMember on the next line overrides how the Id
                                                                  // member is treated.
                                                                  cm.AutoMap();
                                                                  // Marks Id as the document's _id element. Without
                                                                  // it, the conventions alone decide which member, if
                                                                  // any, becomes the identifier.
                                                                  cm.MapIdMember( c => c.Id );
                                                                 } );
          // Same mapping for entities keyed by int. The Id member is stored as _id.
          BsonClassMap.RegisterClassMap< XBaseEntity< int > >( cm =>
                                                                {
                                                                 cm.AutoMap();
                                                                 cm.MapIdMember( c => c.Id );
                                                                } );
          // Same mapping for entities keyed by long. The Id member is stored as _id.
          BsonClassMap.RegisterClassMap< XBaseEntity< long > >( cm =>
                                                                 {
                                                                  cm.AutoMap();
                                                                  cm.MapIdMember( c => c.Id );
                                                                 } );
          // Same mapping for entities keyed by string. The Id member is stored as _id.
          BsonClassMap.RegisterClassMap< XBaseEntity< string > >( cm =>
                                                                   {
                                                                    cm.AutoMap();
                                                                    cm.MapIdMember( c => c.Id );
                                                                   } );
          // The unit-of-works check after the switch only accepts relational providers, so this
          // break leaves MongoDB without an IXUnitOfWorks registration.
          break;
         }
       }

      // DbContext should be registered with UnitOfWork
      if ( databaseDescriptor.Provider == XDbProviders.MySQL       ||
           databaseDescriptor.Provider == XDbProviders.SQLite      ||
           databaseDescriptor.Provider == XDbProviders.Oracle      ||
           databaseDescriptor.Provider == XDbProviders.SQLServer )
       AddXUnitOfWorks< TContext >( source, lifetime );
     }

    public static void AddXRepository< TEntity, TKey >( IServiceCollection                     source,
                                                        XRepositoryDescriptor< TEntity, TKey > repositoryDescriptor,
                                                        ServiceLifetime                        lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     {
      // A descriptor that fails IsValid makes the call return without adding anything to source.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;
     }

    /// <summary>
    /// Registers the descriptor's key generator when it has one. The generic parameters only
    /// constrain the types; the registration itself uses the Type values held by the descriptor.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( IServiceCollection                                                                        source,
                                                                                                           XRepositoryDescriptor< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation > repositoryDescriptor,
                                                                                                           ServiceLifetime                                                                           lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     {
      // An invalid descriptor stops here, so an invalid descriptor never leads to a key-generator
      // registration.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      // HasKeyGenerator decides whether registration is attempted. AddXKeyGenerator then repeats
      // its own null checks and returns quietly if a Type is missing.
      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );
     }

    /// <summary>
    /// Adds repository events to the key-generator overload. Each piece is gated on its own Has
    /// check, so a descriptor may carry events without a key generator, or the other way round.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation >( IServiceCollection                                                                                                               source,
                                                                                                                                               XRepositoryDescriptor< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation > repositoryDescriptor,
                                                                                                                                               ServiceLifetime                                                                                                                  lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     {
      // Validation comes first; a failing descriptor registers neither the key generator nor the
      // events.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      // Events are added after the key generator, with the same lifetime. Every descriptor Has
      // check is a separate call, so one absent piece does not block the next.
      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );
     }

    /// <summary>
    /// Extends the events overload with GraphQL support. The GraphQL generic parameters are passed
    /// unchanged to AddXGraphQL, which receives the same descriptor and lifetime.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( IServiceCollection source,
                                                                                                                XRepositoryDescriptor< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService,
                                                                                                                                       TGraphTypeHelperImplementation, TGraphSchema > repositoryDescriptor,
                                                                                                                ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     {
      // An invalid descriptor returns before any of the three optional registrations.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      // GraphQL types are registered last in this overload and only when HasGraphSupport is true.
      // Query endpoints still need UseXGraphQL on the application builder.
      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );
     }

    /// <summary>
    /// Variant for in-memory repositories. After key generator, events and GraphQL, it also
    /// registers the repository service. TRepositoryImplementation must derive from
    /// XBaseInMemoryRepository&lt; TEntity, TKey &gt;.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema, TRepositoryService, TRepositoryImplementation >( IServiceCollection source,
                                                                                                                                                              XInMemoryRepositoryDescriptor
                                                                                                                                                               <
                                                                                                                                                                TEntity,
                                                                                                                                                                TKey,
                                                                                                                                                                TKeyGeneratorService,
                                                                                                                                                                TKeyGeneratorImplementation,
                                                                                                                                                                TEventsService,
                                                                                                                                                                TEventsImplementation,
                                                                                                                                                                TGraph,
                                                                                                                                                                TGraphKey,
                                                                                                                                                                TGraphQuery,
                                                                                                                                                                TGraphTypeHelperService,
                                                                                                                                                                TGraphTypeHelperImplementation,
                                                                                                                                                                TGraphSchema,
                                                                                                                                                                TRepositoryService,
                                                                                                                                                                TRepositoryImplementation >
                                                                                                                                                               repositoryDescriptor,
                                                                                                                                                              ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     where TRepositoryService : IXBaseRepository< TEntity, TKey >
     where TRepositoryImplementation : XBaseInMemoryRepository< TEntity, TKey >
     {
      // Validation gates everything below; an invalid descriptor leaves source unchanged.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );

      // The repository is registered from the descriptor's RepositoryService and
      // RepositoryImplementation Type values through the ServiceDescriptor constructor. source.Add
      // appends rather than replaces, so registering the same entity twice leaves two entries:
      // single resolution returns the later one, and IEnumerable resolution returns both.
      cnd = repositoryDescriptor.HasRepository();
      if ( cnd )
       source.Add( new( repositoryDescriptor.RepositoryService,
                        repositoryDescriptor.RepositoryImplementation,
                        lifetime ) );
     }

    /// <summary>
    /// In-memory variant that also registers a seeder after the repository. The seeder is
    /// registered with the same lifetime and comes from the descriptor's SeederService and
    /// SeederImplementation Type values.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema, TRepositoryService, TRepositoryImplementation, TSeederService,
                                       TSeederImplementation >( IServiceCollection source,
                                                                XInMemoryRepositoryDescriptor
                                                                 <
                                                                  TEntity,
                                                                  TKey,
                                                                  TKeyGeneratorService,
                                                                  TKeyGeneratorImplementation,
                                                                  TEventsService,
                                                                  TEventsImplementation,
                                                                  TGraph,
                                                                  TGraphKey,
                                                                  TGraphQuery,
                                                                  TGraphTypeHelperService,
                                                                  TGraphTypeHelperImplementation,
                                                                  TGraphSchema,
                                                                  TRepositoryService,
                                                                  TRepositoryImplementation,
                                                                  TSeederService,
                                                                  TSeederImplementation >
                                                                 repositoryDescriptor,
                                                                ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     where TRepositoryService : IXBaseRepository< TEntity, TKey >
     where TRepositoryImplementation : XBaseInMemoryRepository< TEntity, TKey >
     where TSeederService : IXBaseDbSeeder< TEntity, TKey >
     where TSeederImplementation : XBaseDbSeeder< TEntity, TKey >
     {
      // Validation gates every registration below, the seeder included.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );

      // The repository is added before the seeder. Both use source.Add, so repeated calls append
      // duplicates instead of replacing earlier entries.
      cnd = repositoryDescriptor.HasRepository();
      if ( cnd )
       source.Add( new( repositoryDescriptor.RepositoryService,
                        repositoryDescriptor.RepositoryImplementation,
                        lifetime ) );
      // The seeder is only registered when HasSeeder is true. It is independent of HasRepository,
      // so a seeder can be registered even when the repository is not.
      cnd = repositoryDescriptor.HasSeeder();
      if ( cnd )
       source.Add( new( repositoryDescriptor.SeederService,
                        repositoryDescriptor.SeederImplementation,
                        lifetime ) );
     }

    /// <summary>
    /// Variant for MongoDB repositories, where TRepositoryImplementation must derive from
    /// XBaseMongoRepository&lt; TEntity, TKey &gt;. The steps match the in-memory variant without
    /// seeder: key generator, events, GraphQL, then repository. The BSON class maps come from
    /// AddXDbContext with a MongoDB descriptor, not from here.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema, TRepositoryService, TRepositoryImplementation >( IServiceCollection source,
                                                                                                                                                              XMongoRepositoryDescriptor
                                                                                                                                                               <
                                                                                                                                                                TEntity,
                                                                                                                                                                TKey,
                                                                                                                                                                TKeyGeneratorService,
                                                                                                                                                                TKeyGeneratorImplementation,
                                                                                                                                                                TEventsService,
                                                                                                                                                                TEventsImplementation,
                                                                                                                                                                TGraph,
                                                                                                                                                                TGraphKey,
                                                                                                                                                                TGraphQuery,
                                                                                                                                                                TGraphTypeHelperService,
                                                                                                                                                                TGraphTypeHelperImplementation,
                                                                                                                                                                TGraphSchema,
                                                                                                                                                                TRepositoryService,
                                                                                                                                                                TRepositoryImplementation >
                                                                                                                                                               repositoryDescriptor,
                                                                                                                                                              ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     where TRepositoryService : IXBaseRepository< TEntity, TKey >
     where TRepositoryImplementation : XBaseMongoRepository< TEntity, TKey >
     {
      // An invalid descriptor returns before any registration.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );

      // The repository is registered from the descriptor's Type values with the caller's lifetime.
      // Add appends, so repeated calls produce duplicate entries.
      cnd = repositoryDescriptor.HasRepository();
      if ( cnd )
       source.Add( new( repositoryDescriptor.RepositoryService,
                        repositoryDescriptor.RepositoryImplementation,
                        lifetime ) );
     }

    /// <summary>
    /// MongoDB variant that also registers a seeder after the repository, from the descriptor's
    /// SeederService and SeederImplementation.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema, TRepositoryService, TRepositoryImplementation, TSeederService,
                                       TSeederImplementation >( IServiceCollection source,
                                                                XMongoRepositoryDescriptor
                                                                 <
                                                                  TEntity,
                                                                  TKey,
                                                                  TKeyGeneratorService,
                                                                  TKeyGeneratorImplementation,
                                                                  TEventsService,
                                                                  TEventsImplementation,
                                                                  TGraph,
                                                                  TGraphKey,
                                                                  TGraphQuery,
                                                                  TGraphTypeHelperService,
                                                                  TGraphTypeHelperImplementation,
                                                                  TGraphSchema,
                                                                  TRepositoryService,
                                                                  TRepositoryImplementation,
                                                                  TSeederService,
                                                                  TSeederImplementation >
                                                                 repositoryDescriptor,
                                                                ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     where TRepositoryService : IXBaseRepository< TEntity, TKey >
     where TRepositoryImplementation : XBaseMongoRepository< TEntity, TKey >
     where TSeederService : IXBaseDbSeeder< TEntity, TKey >
     where TSeederImplementation : XBaseDbSeeder< TEntity, TKey >
     {
      // Validation gates every registration below.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );

      // The repository is added before the seeder; each is gated only by its own Has check.
      cnd = repositoryDescriptor.HasRepository();
      if ( cnd )
       source.Add( new( repositoryDescriptor.RepositoryService,
                        repositoryDescriptor.RepositoryImplementation,
                        lifetime ) );
      // The seeder uses the same lifetime as the repository, so both share a scope when lifetime
      // is Scoped.
      cnd = repositoryDescriptor.HasSeeder();
      if ( cnd )
       source.Add( new( repositoryDescriptor.SeederService,
                        repositoryDescriptor.SeederImplementation,
                        lifetime ) );
     }

    /// <summary>
    /// Variant for EF Core repositories whose implementation is tied to TContext through
    /// XBaseEFRepository&lt; TEntity, TKey, TContext &gt;. TContext itself is not registered here;
    /// AddXDbContext&lt; TContext &gt; registers it, along with its unit of works for relational
    /// providers.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema, TRepositoryService, TRepositoryImplementation, TContext >( IServiceCollection source,
                                                                                                                                                                        XEFRepositoryDescriptor
                                                                                                                                                                         <
                                                                                                                                                                          TEntity,
                                                                                                                                                                          TKey,
                                                                                                                                                                          TKeyGeneratorService,
                                                                                                                                                                          TKeyGeneratorImplementation,
                                                                                                                                                                          TEventsService,
                                                                                                                                                                          TEventsImplementation,
                                                                                                                                                                          TGraph,
                                                                                                                                                                          TGraphKey,
                                                                                                                                                                          TGraphQuery,
                                                                                                                                                                          TGraphTypeHelperService,
                                                                                                                                                                          TGraphTypeHelperImplementation,
                                                                                                                                                                          TGraphSchema,
                                                                                                                                                                          TRepositoryService,
                                                                                                                                                                          TRepositoryImplementation,
                                                                                                                                                                          TContext >
                                                                                                                                                                         repositoryDescriptor,
                                                                                                                                                                        ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     where TRepositoryService : IXBaseRepository< TEntity, TKey >
     where TRepositoryImplementation : XBaseEFRepository< TEntity, TKey, TContext >
     where TContext : XDbContext
     {
      // An invalid descriptor returns before any registration.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );

      // The repository is registered from the descriptor's Type values. Its lifetime is set
      // independently of the lifetime passed to AddXDbContext for TContext.
      cnd = repositoryDescriptor.HasRepository();
      if ( cnd )
       source.Add( new( repositoryDescriptor.RepositoryService,
                        repositoryDescriptor.RepositoryImplementation,
                        lifetime ) );
     }

    /// <summary>
    /// EF Core variant that also registers a seeder after the repository.
    /// </summary>
    public static void AddXRepository< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation, TGraph, TGraphKey, TGraphQuery,
                                       TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema, TRepositoryService, TRepositoryImplementation, TContext, TSeederService,
                                       TSeederImplementation >( IServiceCollection source,
                                                                XEFRepositoryDescriptor
                                                                 <
                                                                  TEntity,
                                                                  TKey,
                                                                  TKeyGeneratorService,
                                                                  TKeyGeneratorImplementation,
                                                                  TEventsService,
                                                                  TEventsImplementation,
                                                                  TGraph,
                                                                  TGraphKey,
                                                                  TGraphQuery,
                                                                  TGraphTypeHelperService,
                                                                  TGraphTypeHelperImplementation,
                                                                  TGraphSchema,
                                                                  TRepositoryService,
                                                                  TRepositoryImplementation,
                                                                  TContext,
                                                                  TSeederService,
                                                                  TSeederImplementation >
                                                                 repositoryDescriptor,
                                                                ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     where TRepositoryService : IXBaseRepository< TEntity, TKey >
     where TRepositoryImplementation : XBaseEFRepository< TEntity, TKey, TContext >
     where TContext : XDbContext
     where TSeederService : IXBaseDbSeeder< TEntity, TKey >
     where TSeederImplementation : XBaseDbSeeder< TEntity, TKey >
     {
      // Validation gates every registration below, the seeder included.
      var cnd = repositoryDescriptor.IsValid();
      if ( !cnd )
       return;

      cnd = repositoryDescriptor.HasKeyGenerator();
      if ( cnd )
       AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasEvents();
      if ( cnd )
       AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( source, repositoryDescriptor, lifetime );

      cnd = repositoryDescriptor.HasGraphSupport();
      if ( cnd )
       AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( source, repositoryDescriptor, lifetime );

      // The repository is added from the descriptor's Type values with the caller's lifetime. Add
      // appends, so repeated calls produce duplicate entries.
      cnd = repositoryDescriptor.HasRepository();
      if ( cnd )
       source.Add( new( repositoryDescriptor.RepositoryService,
                        repositoryDescriptor.RepositoryImplementation,
                        lifetime ) );
      // The seeder is registered last and only when HasSeeder is true, with the same lifetime as
      // the repository.
      cnd = repositoryDescriptor.HasSeeder();
      if ( cnd )
       source.Add( new( repositoryDescriptor.SeederService,
                        repositoryDescriptor.SeederImplementation,
                        lifetime ) );
     }

    /// <summary>
    /// Adds GraphQL middleware for TGraphSchema to the request pipeline. For example, with
    /// graphPath "/api/graph", queries are served by GET and POST at "/api/graph", subscriptions
    /// over web sockets at "/graphql", and, when withPlayGround is true, Playground and Voyager
    /// pages at "/ui/playground" and "/ui/voyager" that both target "/api/graph".
    /// </summary>
    public static void UseXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( IApplicationBuilder source,
                                                                                                                                                            string              graphBasePath,
                                                                                                                                                            string              graphPath,
                                                                                                                                                            bool                withPlayGround = false )
     where TEntity : XBaseEntity< TKey >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     {
      // The first middleware serves HTTP queries for the schema at graphPath, with its default GET
      // and POST handling.
      source.UseGraphQL< TGraphSchema >( graphPath );
      // The subscription endpoint (web sockets only) is always mapped at "/graphql", whatever
      // graphPath holds.
      // GraphQL.Server's web-socket middleware only accepts upgrade requests when UseWebSockets
      // has run earlier in the pipeline.
      source.UseGraphQL< TGraphSchema >( "/graphql", options => { options.HandleGet = false; options.HandlePost = false; } );

      // The explorer pages are mapped only when withPlayGround is true. Otherwise only the two
      // GraphQL middlewares above are added.
      if ( withPlayGround )
       {
        // Both explorer pages sit at fixed paths and send their queries to graphPath, where they
        // are served; Playground's subscriptions stay on "/graphql".
        source.UseGraphQLPlayground( "/ui/playground", new()
                                      {
                                       GraphQLEndPoint = graphPath
                                      } );
        // Voyager draws the schema it introspects from graphPath, the same endpoint Playground
        // uses.
        source.UseGraphQLVoyager( "/ui/voyager", new()
                                   {
                                    GraphQLEndPoint = graphPath
                                   } );
       }
     }

    /// <summary>
    /// Returns every assembly currently loaded in the app domain that exports at least one type
    /// passing IsXEntity. Assemblies that have not yet been loaded when this runs are not seen and
    /// are left out. Any assembly whose exported types cannot be read, such as a dynamic assembly,
    /// is skipped without error. The list follows GetAssemblies order and may be empty.
    /// </summary>
    public static List< Assembly > ExtractEntityAssemblies() {
     var result = new List< Assembly >();
     // GetAssemblies is a snapshot taken at the time of the call, so the result depends on when
     // during startup this method runs.
     var assemblies = AppDomain.CurrentDomain
                               .GetAssemblies();
     // The try/catch sits inside the loop, so one assembly that fails GetExportedTypes is skipped
     // and the scan goes on with the rest.
     foreach ( var assembly in assemblies )
      try {
       // Any stops at the first matching type. Only public exported types are checked, so an
       // assembly whose entity types are all internal is not returned.
       var condition = assembly.GetExportedTypes()
                               .Any( t => t.IsXEntity() );
       if ( condition )
        result.Add( assembly );
      } catch { }

     // An empty list is a valid result; callers then simply have nothing to process.
     return result;
    }

    /// <summary>
    /// Extension for use inside OnModelCreating. For each assembly from ExtractEntityAssemblies, it
    /// applies all IEntityTypeConfiguration implementations found there. Configurations that live
    /// in assemblies with no exported entity type are never applied. The scan is repeated on every
    /// call.
    /// </summary>
    public static void RegisterAllEntities( this ModelBuilder modelBuilder ) {
     List< Assembly > assemblies = ExtractEntityAssemblies();
     foreach ( var assembly in assemblies )
      modelBuilder.ApplyConfigurationsFromAssembly( assembly );
    }

    /// <summary>
    /// Registers the unit-of-works service closed over TContext, so each context type gets its own
    /// IXUnitOfWorks&lt; TContext &gt; entry. AddXDbContext calls it only for MySQL, SQLite, Oracle
    /// and SQL Server. Calling it again for the same context appends a second entry, which replaces
    /// the first for single resolution.
    /// </summary>
    public static void AddXUnitOfWorks< TContext >( IServiceCollection source,
                                                    ServiceLifetime    lifetime = ServiceLifetime.Scoped )
     where TContext : XDbContext
     => source.Add( new( typeof( IXUnitOfWorks< TContext > ), typeof( XUnitOfWorks< TContext > ), lifetime ) );

    /// <summary>
    /// Registers the key generator from the descriptor's KeyGeneratorService and
    /// KeyGeneratorImplementation Type values. The generic parameters only constrain callers and
    /// are not used in the registration. Each AddXRepository overload passes its own richer
    /// descriptor here as this base descriptor type.
    /// </summary>
    public static void AddXKeyGenerator< TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation >( IServiceCollection                     source,
                                                                                                             XRepositoryDescriptor< TEntity, TKey > repositoryDescriptor,
                                                                                                             ServiceLifetime                        lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TKeyGeneratorService : IXKeyGenerator< TEntity, TKey >
     where TKeyGeneratorImplementation : XKeyGenerator< TEntity, TKey >
     {
      // The && chain stops at the first failing check, so the Type properties are never read from
      // a null descriptor.
      var cnd = !source.IsNull()                                    &&
                !repositoryDescriptor.IsNull()                      &&
                !repositoryDescriptor.KeyGeneratorService.IsNull()  &&
                !repositoryDescriptor.KeyGeneratorImplementation.IsNull();

      // Missing pieces make the method return without error, so a half-filled descriptor results
      // in no key-generator registration rather than an exception.
      if ( !cnd )
       return;

      // The ServiceDescriptor is built from the two Type values, so the implementation is created
      // by the container through its constructor, using the caller's lifetime.
      source.Add( new( repositoryDescriptor.KeyGeneratorService,
                       repositoryDescriptor.KeyGeneratorImplementation,
                       lifetime ) );
     }

    /// <summary>
    /// Registers repository events from the descriptor's EventsService and EventsImplementation
    /// Type values. It follows the same rules as AddXKeyGenerator: the generic parameters only
    /// constrain the types, and missing values make it return quietly.
    /// </summary>
    public static void AddXEvents< TEntity, TKey, TEventsService, TEventsImplementation >( IServiceCollection                     source,
                                                                                           XRepositoryDescriptor< TEntity, TKey > repositoryDescriptor,
                                                                                           ServiceLifetime                        lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TEventsService : IXBaseRepositoryEvents< TEntity >
     where TEventsImplementation : XBaseRepositoryEvents< TEntity >
     {
      // The short-circuit order means the events Type properties are only read once source and the
      // descriptor have both passed their checks.
      var cnd = !source.IsNull()                           &&
                !repositoryDescriptor.IsNull()             &&
                !repositoryDescriptor.EventsService.IsNull() &&
                !repositoryDescriptor.EventsImplementation.IsNull();

      // When any check fails, nothing is registered and the calling overload carries on with its
      // next optional step.
      if ( !cnd )
       return;

      // Events are appended with the caller's lifetime. A second call for the same entity adds
      // another entry instead of replacing the first.
      source.Add( new( repositoryDescriptor.EventsService,
                       repositoryDescriptor.EventsImplementation,
                       lifetime ) );
     }

   }

 }
