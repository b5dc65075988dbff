/*
 * Records, as Type objects, the types that one repository is built from: entity and key, key
 * generator, events, GraphQL types, repository, seeder and context. The generic subclasses form a
 * chain in which each constructor runs after its base. The widest subclass therefore fills entity
 * and key first, then the key generator, then events, then the GraphQL types. Their constraints
 * tie every supplied type to the same TEntity and TKey at compile time. Slots that no shown
 * constructor fills stay null until a caller sets them.
 */
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Providers;

using xModels.Base;

namespace xDataService.Models
{
    /// <summary>
    /// Every slot starts null and can also be set directly through its setter.
    /// </summary>
    public class XRepositoryDescriptor
    {
        public Type Key { get; set; } = null;

        /// <summary>
        /// Entity is the type that every generic subclass constrains to XBaseEntity of Key.
        /// </summary>
        public Type Entity { get; set; } = null;

        /// <summary>
        /// No constructor here sets Context, RepositoryService, RepositoryImplementation,
        /// SeederService or SeederImplementation; these are filled only through their setters.
        /// </summary>
        public Type Context { get; set; } = null;

        public Type GraphTypeKey { get; set; } = null;

        public Type GraphType { get; set; } = null;

        public Type GraphSchema { get; set; } = null;

        public Type GraphTypeHelperService { get; set; } = null;

        public Type GraphTypeHelperImplementation { get; set; } = null;

        public Type GraphQuery { get; set; } = null;

        public Type EventsService { get; set; } = null;

        public Type EventsImplementation { get; set; } = null;

        public Type KeyGeneratorService { get; set; } = null;

        public Type KeyGeneratorImplementation { get; set; } = null;

        public Type RepositoryService { get; set; } = null;

        public Type RepositoryImplementation { get; set; } = null;

        public Type SeederService { get; set; } = null;

        public Type SeederImplementation { get; set; } = null;
    }

    /// <summary>
    ///     entity model descriptor provider
    /// </summary>
    /// <typeparam name="TEntity">entity type model</typeparam>
    /// <typeparam name="TKey">key type of entity type model</typeparam>
    public class XRepositoryDescriptor<TEntity, TKey> : XRepositoryDescriptor
        where TEntity : XBaseEntity<TKey>
    {
        /// <summary>
        /// Sets the two slots that every richer descriptor builds on; all other slots stay null.
        /// </summary>
        public XRepositoryDescriptor()
        {
            this.Key = typeof(TKey);
            this.Entity = typeof(TEntity);
        }
    }

    /// <summary>
    ///     entity model descriptor provider
    /// </summary>
    /// <typeparam name="TEntity">entity type model</typeparam>
    /// <typeparam name="TKey">key type of entity type model</typeparam>
    public class XRepositoryDescriptor<TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation>
            : XRepositoryDescriptor<TEntity, TKey>
            where TEntity : XBaseEntity<TKey>
            where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
            where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
    {
        /// <summary>
        /// Runs after the entity and key constructor; the key generator service and implementation
        /// must both target the same entity and key.
        /// </summary>
        public XRepositoryDescriptor()
        {
            this.KeyGeneratorService = typeof(TKeyGeneratorService);
            this.KeyGeneratorImplementation = typeof(TKeyGeneratorImplementation);
        }
    }

    /// <summary>
    ///     entity model descriptor provider
    /// </summary>
    /// <typeparam name="TEntity">entity type model</typeparam>
    /// <typeparam name="TKey">key type of entity type model</typeparam>
    public class XRepositoryDescriptor<TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation>
            : XRepositoryDescriptor<TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation>
            where TEntity : XBaseEntity<TKey>
            where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
            where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
            where TEventsService : IXBaseRepositoryEvents<TEntity>
            where TEventsImplementation : XBaseRepositoryEvents<TEntity>
    {
        /// <summary>
        /// Adds the events pair on top of entity, key and key generator; both types are bound to
        /// TEntity.
        /// </summary>
        public XRepositoryDescriptor()
        {
            this.EventsService = typeof(TEventsService);
            this.EventsImplementation = typeof(TEventsImplementation);
        }
    }

    /// <summary>
    ///     entity model descriptor provider
    /// </summary>
    /// <typeparam name="TEntity">entity type model</typeparam>
    /// <typeparam name="TKey">key type of entity type model</typeparam>
    public class XRepositoryDescriptor<TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService,
                                       TEventsImplementation, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService,
                                       TGraphTypeHelperImplementation, TGraphSchema>
        : XRepositoryDescriptor<TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation, TEventsService, TEventsImplementation>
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
    {
        /// <summary>
        /// The explicit base call runs the whole chain. Afterwards entity, key, key generator,
        /// events and all six GraphQL slots are set, while the context, repository and seeder slots
        /// remain null. TGraphKey and TGraphSchema are constrained only to GraphQL types, not to
        /// this entity.
        /// </summary>
        public XRepositoryDescriptor() : base()
        {
            this.GraphType = typeof(TGraph);
            this.GraphTypeKey = typeof(TGraphKey);
            this.GraphQuery = typeof(TGraphQuery);
            this.GraphSchema = typeof(TGraphSchema);
            this.GraphTypeHelperService = typeof(TGraphTypeHelperService);
            this.GraphTypeHelperImplementation = typeof(TGraphTypeHelperImplementation);
        }
    }
}
