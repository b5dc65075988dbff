/*
 * Builds and checks XRepositoryDescriptor values, which record as Type objects a repository's
 * entity and key types plus the service and implementation types for its events, key generator,
 * seeder, repository and graph parts. The Add methods form a fluent chain: each sets one
 * service/implementation pair on the given descriptor and returns that same instance. When passed
 * null, they create a fresh descriptor with Key and Entity filled in. The Has predicates report
 * which parts are configured, and each first requires IsValid, so a descriptor whose Key or Entity
 * was never set reports no parts at all.
 */
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using xCommons.Extensions;
using xDataService.Db;
using xModels.Base;

namespace xDataService.Extensions
{
    public static class XRepositoryDescriptorExtensions
    {
        /// <summary>
        /// Valid means the descriptor exists and both Key and Entity are set. Extension methods can
        /// be called on a null reference, so a null descriptor returns false instead of throwing.
        /// </summary>
        public static bool IsValid(this XRepositoryDescriptor source)
        {
            bool result =
                !source.IsNull() &&
                !source.Key.IsNull() &&
                !source.Entity.IsNull();
            return result;
        }

        public static bool HasEvents(this XRepositoryDescriptor source)
        {
            bool result =
                source.IsValid() &&
                !source.EventsService.IsNull() &&
                !source.EventsImplementation.IsNull();
            return result;
        }

        public static bool HasContext(this XRepositoryDescriptor source)
        {
            bool result =
                source.IsValid() &&
                !source.Context.IsNull();
            return result;
        }

        /// <summary>
        /// Graph support also requires a registered repository and all six graph members to be
        /// non-null; any one missing returns false.
        /// </summary>
        public static bool HasGraphSupport(this XRepositoryDescriptor source)
        {
            bool result =
                source.IsValid() &&
                source.HasRepository() &&
                !source.GraphType.IsNull() &&
                !source.GraphQuery.IsNull() &&
                !source.GraphSchema.IsNull() &&
                !source.GraphTypeKey.IsNull() &&
                !source.GraphTypeHelperService.IsNull() &&
                !source.GraphTypeHelperImplementation.IsNull();
            return result;
        }

        public static bool HasKeyGenerator(this XRepositoryDescriptor source)
        {
            bool result =
                source.IsValid() &&
                !source.KeyGeneratorService.IsNull() &&
                !source.KeyGeneratorImplementation.IsNull();
            return result;
        }

        public static bool HasRepository(this XRepositoryDescriptor source)
        {
            bool result =
                source.IsValid() &&
                !source.RepositoryService.IsNull() &&
                !source.RepositoryImplementation.IsNull();
            return result;
        }

        /// <summary>
        /// A seeder only counts when a repository is also registered, since HasRepository is part
        /// of the check.
        /// </summary>
        public static bool HasSeeder(this XRepositoryDescriptor source)
        {
            bool result =
                source.IsValid() &&
                source.HasRepository() &&
                !source.SeederService.IsNull() &&
                !source.SeederImplementation.IsNull();
            return result;
        }

        /// <summary>
        /// On an existing descriptor this overwrites Key and Entity. The constraint ties TEntity to
        /// TKey, so a mismatched pair fails at compile time.
        /// </summary>
        public static XRepositoryDescriptor AddEntity<TEntity, TKey>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
        {
            if (source.IsNull())
                source = new XRepositoryDescriptor();
            source.Key = typeof(TKey);
            source.Entity = typeof(TEntity);
            return source;
        }

        public static XRepositoryDescriptor AddEvents<TEntity, TKey, TEventsService, TEventsImplementation>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
            where TEventsService : IXBaseRepositoryEvents<TEntity>
            where TEventsImplementation : XBaseRepositoryEvents<TEntity>
        {
            // A null input gets a new descriptor with Key and Entity taken from the type
            // arguments, so the result passes IsValid at once.
            if (source.IsNull())
            {
                source = new XRepositoryDescriptor();
                source = source.AddEntity<TEntity, TKey>();
            }

            // A non-null descriptor keeps its existing Key and Entity, which are not compared with
            // TEntity and TKey here. Calling again replaces the previously stored events pair.
            source.EventsService = typeof(TEventsService);
            source.EventsImplementation = typeof(TEventsImplementation);
            return source;
        }

        /// <summary>
        /// The implementation must derive from XKeyGenerator for the same TEntity and TKey, while
        /// the service only needs to be an IXKeyGenerator of them. The pair overwrites any earlier
        /// key generator.
        /// </summary>
        public static XRepositoryDescriptor AddKeyGenerator<TEntity, TKey, TKeyGeneratorService, TKeyGeneratorImplementation>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
            where TKeyGeneratorService : IXKeyGenerator<TEntity, TKey>
            where TKeyGeneratorImplementation : XKeyGenerator<TEntity, TKey>
        {
            if (source.IsNull())
            {
                source = new XRepositoryDescriptor();
                source = source.AddEntity<TEntity, TKey>();
            }

            source.KeyGeneratorService = typeof(TKeyGeneratorService);
            source.KeyGeneratorImplementation = typeof(TKeyGeneratorImplementation);
            return source;
        }

        public static XRepositoryDescriptor AddSeeder<TEntity, TKey, TSeederService, TSeederImplementation>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
            where TSeederService : IXBaseDbSeeder<TEntity, TKey>
            where TSeederImplementation : XBaseDbSeeder<TEntity, TKey>
        {
            if (source.IsNull())
            {
                source = new XRepositoryDescriptor();
                source = source.AddEntity<TEntity, TKey>();
            }

            // Setting a seeder registers no repository, so HasSeeder stays false until one of the
            // repository adders is also called.
            source.SeederService = typeof(TSeederService);
            source.SeederImplementation = typeof(TSeederImplementation);
            return source;
        }

        /// <summary>
        /// TContext only appears in the constraint tying the implementation to an XDbContext. It is
        /// not stored, and this method leaves Context untouched, so HasContext is unaffected.
        /// </summary>
        public static XRepositoryDescriptor AddEFRepository<TEntity, TKey, TContext, TRepositoryService, TRepositoryImplementation>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
            where TContext : XDbContext
            where TRepositoryService : IXBaseRepository<TEntity, TKey>
            where TRepositoryImplementation : XBaseEFRepository<TEntity, TKey, TContext>
        {
            if (source.IsNull())
            {
                source = new XRepositoryDescriptor();
                source = source.AddEntity<TEntity, TKey>();
            }

            // All three repository adders write the same RepositoryService and
            // RepositoryImplementation members, so whichever runs last decides the backend.
            source.RepositoryService = typeof(TRepositoryService);
            source.RepositoryImplementation = typeof(TRepositoryImplementation);
            return source;
        }

        public static XRepositoryDescriptor AddMongoRepository<TEntity, TKey, TRepositoryService, TRepositoryImplementation>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
            where TRepositoryService : IXBaseRepository<TEntity, TKey>
            where TRepositoryImplementation : XBaseMongoRepository<TEntity, TKey>
        {
            if (source.IsNull())
            {
                source = new XRepositoryDescriptor();
                source = source.AddEntity<TEntity, TKey>();
            }

            source.RepositoryService = typeof(TRepositoryService);
            source.RepositoryImplementation = typeof(TRepositoryImplementation);
            return source;
        }

        public static XRepositoryDescriptor AddInMemoryRepository<TEntity, TKey, TRepositoryService, TRepositoryImplementation>(this XRepositoryDescriptor source)
            where TEntity : XBaseEntity<TKey>
            where TRepositoryService : IXBaseRepository<TEntity, TKey>
            where TRepositoryImplementation : XBaseInMemoryRepository<TEntity, TKey>
        {
            if (source.IsNull())
            {
                source = new XRepositoryDescriptor();
                source = source.AddEntity<TEntity, TKey>();
            }

            source.RepositoryService = typeof(TRepositoryService);
            source.RepositoryImplementation = typeof(TRepositoryImplementation);
            return source;
        }
    }
}
