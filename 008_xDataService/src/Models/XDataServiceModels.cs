/*
 * Six descriptor classes each pair one data backend (in-memory, Mongo or Entity Framework) with a
 * form that has a seeder and a form that has none. Each passes its first twelve type arguments,
 * unchanged and in the same order, to XRepositoryDescriptor. Their generic constraints check at
 * compile time that every service and implementation type fits the entity and key, and that the
 * repository implementation derives from its backend's base class. The constructors only store the
 * chosen type arguments as System.Type values on inherited properties. In C# the same class name
 * with a different number of type arguments is a separate type, so both forms of each descriptor
 * can exist side by side.
 */
using xDataService.Db;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Providers;
using xModels.Base;

namespace xDataService.Models
{
    /// <summary>
    /// In-memory form without a seeder, taking fourteen type arguments. TRepositoryImplementation
    /// must derive from XBaseInMemoryRepository over the same entity and key, so a Mongo or EF
    /// repository passed here fails to compile. The GraphQL constraints use global:: because inside
    /// namespace xDataService a bare GraphQL would resolve to xDataService.GraphQL rather than the
    /// root GraphQL library namespace.
    /// </summary>
    public class XInMemoryRepositoryDescriptor<TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema,
        TRepositoryService, TRepositoryImplementation> :
        XRepositoryDescriptor
        <TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema>
        where TEntity : XBaseEntity<TKey>
        where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
        where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        where TEventsService : IXBaseRepositoryEvents<TEntity>
        where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        where TGraph : XBaseGraphObjectType<TEntity, TKey>
        where TGraphKey : global::GraphQL.Types.IGraphType
        where TGraphQuery : XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
        where TGraphTypeHelperService : IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphSchema : global::GraphQL.Types.Schema
        where TRepositoryService : IXBaseRepository<TEntity, TKey>
        where TRepositoryImplementation : XBaseInMemoryRepository<TEntity, TKey>
    {
        // Only the repository pair is set here. SeederService, SeederImplementation and Context
        // are not assigned, so they keep whatever value the base class gives them.
        public XInMemoryRepositoryDescriptor()
        {
            // typeof on a type parameter yields the closed type supplied when the descriptor is
            // constructed. For example, a descriptor built with IOrderRepository as
            // TRepositoryService stores typeof(IOrderRepository) here.
            RepositoryService = typeof(TRepositoryService);
            RepositoryImplementation = typeof(TRepositoryImplementation);
        }
    }

    /// <summary>
    /// Same as the fourteen-argument in-memory descriptor, with TSeederService and
    /// TSeederImplementation appended as arguments fifteen and sixteen. The seeder implementation
    /// must derive from XBaseDbSeeder over the same entity and key as the repository.
    /// </summary>
    public class XInMemoryRepositoryDescriptor<TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema,
        TRepositoryService, TRepositoryImplementation,
        TSeederService, TSeederImplementation> :
        XRepositoryDescriptor
        <TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema>
        where TEntity : XBaseEntity<TKey>
        where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
        where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        where TEventsService : IXBaseRepositoryEvents<TEntity>
        where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        where TGraph : XBaseGraphObjectType<TEntity, TKey>
        where TGraphKey : global::GraphQL.Types.IGraphType
        where TGraphQuery : XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
        where TGraphTypeHelperService : IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphSchema : global::GraphQL.Types.Schema
        where TSeederService : IXBaseDbSeeder<TEntity, TKey>
        where TSeederImplementation : XBaseDbSeeder<TEntity, TKey>
        where TRepositoryService : IXBaseRepository<TEntity, TKey>
        where TRepositoryImplementation : XBaseInMemoryRepository<TEntity, TKey>
    {
        // Sets all four type properties this form knows about: the seeder pair and the repository
        // pair. Context is still left untouched.
        public XInMemoryRepositoryDescriptor()
        {
            SeederService = typeof(TSeederService);
            SeederImplementation = typeof(TSeederImplementation);
            RepositoryService = typeof(TRepositoryService);
            RepositoryImplementation = typeof(TRepositoryImplementation);
        }
    }

    /// <summary>
    /// Mongo form without a seeder, with the same fourteen-argument shape as the in-memory one.
    /// Only the constraint on TRepositoryImplementation differs: it must derive from
    /// XBaseMongoRepository over the same entity and key.
    /// </summary>
    public class XMongoRepositoryDescriptor<TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema,
        TRepositoryService, TRepositoryImplementation> :
        XRepositoryDescriptor
        <TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema>
        where TEntity : XBaseEntity<TKey>
        where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
        where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        where TEventsService : IXBaseRepositoryEvents<TEntity>
        where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        where TGraph : XBaseGraphObjectType<TEntity, TKey>
        where TGraphKey : global::GraphQL.Types.IGraphType
        where TGraphQuery : XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
        where TGraphTypeHelperService : IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphSchema : global::GraphQL.Types.Schema
        where TRepositoryService : IXBaseRepository<TEntity, TKey>
        where TRepositoryImplementation : XBaseMongoRepository<TEntity, TKey>
    {
        // As in the in-memory form without a seeder, only the repository pair is recorded. Neither
        // the seeder properties nor Context are assigned.
        public XMongoRepositoryDescriptor()
        {
            RepositoryService = typeof(TRepositoryService);
            RepositoryImplementation = typeof(TRepositoryImplementation);
        }
    }

    /// <summary>
    /// Mongo form with a seeder. The seeder pair follows the repository pair as arguments fifteen
    /// and sixteen, matching the in-memory form with a seeder.
    /// </summary>
    public class XMongoRepositoryDescriptor<TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema,
        TRepositoryService, TRepositoryImplementation,
        TSeederService, TSeederImplementation> :
        XRepositoryDescriptor
        <TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema>
        where TEntity : XBaseEntity<TKey>
        where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
        where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        where TEventsService : IXBaseRepositoryEvents<TEntity>
        where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        where TGraph : XBaseGraphObjectType<TEntity, TKey>
        where TGraphKey : global::GraphQL.Types.IGraphType
        where TGraphQuery : XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
        where TGraphTypeHelperService : IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphSchema : global::GraphQL.Types.Schema
        where TSeederService : IXBaseDbSeeder<TEntity, TKey>
        where TSeederImplementation : XBaseDbSeeder<TEntity, TKey>
        where TRepositoryService : IXBaseRepository<TEntity, TKey>
        where TRepositoryImplementation : XBaseMongoRepository<TEntity, TKey>
    {
        // Records both the seeder pair and the repository pair, but no context type.
        public XMongoRepositoryDescriptor()
        {
            SeederService = typeof(TSeederService);
            SeederImplementation = typeof(TSeederImplementation);
            RepositoryService = typeof(TRepositoryService);
            RepositoryImplementation = typeof(TRepositoryImplementation);
        }
    }

    /// <summary>
    /// EF form without a seeder. It adds TContext as the fifteenth argument, constrained to
    /// XDbContext. TRepositoryImplementation must derive from XBaseEFRepository closed over that
    /// same TContext, so the repository type and the recorded Context cannot name different context
    /// types.
    /// </summary>
    public class XEFRepositoryDescriptor<TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema,
        TRepositoryService, TRepositoryImplementation, TContext> :
        XRepositoryDescriptor
        <TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema>
        where TEntity : XBaseEntity<TKey>
        where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
        where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        where TEventsService : IXBaseRepositoryEvents<TEntity>
        where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        where TGraph : XBaseGraphObjectType<TEntity, TKey>
        where TGraphKey : global::GraphQL.Types.IGraphType
        where TGraphQuery : XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
        where TGraphTypeHelperService : IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphSchema : global::GraphQL.Types.Schema
        where TRepositoryService : IXBaseRepository<TEntity, TKey>
        where TRepositoryImplementation : XBaseEFRepository<TEntity, TKey, TContext>
        where TContext : XDbContext
    {
        // Unlike the in-memory and Mongo forms, this constructor records the context type in
        // Context as well as storing the repository pair.
        public XEFRepositoryDescriptor()
        {
            // Context holds the closed XDbContext-derived type given as TContext. It is the same
            // type that the TRepositoryImplementation constraint requires the repository to be
            // built on.
            Context = typeof(TContext);
            RepositoryService = typeof(TRepositoryService);
            RepositoryImplementation = typeof(TRepositoryImplementation);
        }
    }

    /// <summary>
    /// EF form with a seeder, taking seventeen type arguments. TContext stays at position fifteen
    /// and the seeder pair comes after it at sixteen and seventeen. In the in-memory and Mongo
    /// forms the seeders follow the repository pair directly, so the arguments must be reordered
    /// when a descriptor moves between backends.
    /// </summary>
    public class XEFRepositoryDescriptor<TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema,
        TRepositoryService, TRepositoryImplementation, TContext,
        TSeederService, TSeederImplementation> :
        XRepositoryDescriptor
        <TEntity, TKey,
        TKeyGeneratorService, TKeyGeneratorImplementation,
        TEventsService, TEventsImplementation,
        TGraph, TGraphKey, TGraphQuery,
        TGraphTypeHelperService, TGraphTypeHelperImplementation,
        TGraphSchema>
        where TEntity : XBaseEntity<TKey>
        where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
        where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        where TEventsService : IXBaseRepositoryEvents<TEntity>
        where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        where TGraph : XBaseGraphObjectType<TEntity, TKey>
        where TGraphKey : global::GraphQL.Types.IGraphType
        where TGraphQuery : XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
        where TGraphTypeHelperService : IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper<TEntity, TKey>
        where TGraphSchema : global::GraphQL.Types.Schema
        where TRepositoryService : IXBaseRepository<TEntity, TKey>
        where TRepositoryImplementation : XBaseEFRepository<TEntity, TKey, TContext>
        where TContext : XDbContext
        where TSeederService : IXBaseDbSeeder<TEntity, TKey>
        where TSeederImplementation : XBaseDbSeeder<TEntity, TKey>
    {
        // Sets all five type properties: the seeder pair, the context and the repository pair.
        public XEFRepositoryDescriptor()
        {
            // The seeder types are stored just as the repository types are. The constraints make
            // both seeder types use the same entity and key as the repository.
            SeederService = typeof(TSeederService);
            SeederImplementation = typeof(TSeederImplementation);
            Context = typeof(TContext);
            RepositoryService = typeof(TRepositoryService);
            RepositoryImplementation = typeof(TRepositoryImplementation);
        }
    }

}
