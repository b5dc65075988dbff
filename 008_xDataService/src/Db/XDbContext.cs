/*
 * Abstract EF Core context whose model combines subclass setup, entity configurations from this
 * assembly, and entity types supplied at runtime by XEntityRegisterarHandlerService, optionally
 * narrowed by registrar names. The constructor has the handler process its registered entities,
 * calls Set<T> for each resulting type, then creates and migrates the database, ignoring any
 * error. OnConfiguring applies the error-detail, logging and tracking flags from
 * XDataServiceConfiguration before the subclass's OnXConfiguring, and GetDatabaseConfiguration
 * finds this context's database entry by name.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using xCommons.Extensions;
using xDataService.Configuration;
using xDataService.Providers;

// ReSharper disable once CheckNamespace
namespace xDataService.Db
{
    /// <summary>
    /// Model Context Abstract Class.
    /// </summary>
    public abstract class XDbContext : DbContext
    {
        #region Properties

        /// <summary>
        /// Key of this context's entry in config.Databases, as used by GetDatabaseConfiguration.
        /// </summary>
        private readonly string database;
        private readonly XDataServiceConfiguration config;

        /// <summary>
        /// Passed unchanged to the handler each time entity types are fetched or configured.
        /// </summary>
        private readonly string[] dynamicEntityRegisterarsNames;
        private readonly XEntityRegisterarHandlerService dynamicEntityHandlers;

        #endregion Properties

        #region Abstract Methods

        /// <summary>
        /// Runs first in OnModelCreating, before assembly configurations and dynamic entities are
        /// applied.
        /// </summary>
        public abstract void OnXModelCreating(ModelBuilder modelBuilder);

        /// <summary>
        /// Runs after the flags from config, so a subclass can change the options they set.
        /// </summary>
        public abstract void OnXConfiguring(DbContextOptionsBuilder optionsBuilder);

        #endregion Abstract Methods

        #region Construction

        /// <summary>
        /// config must not be null, because OnConfiguring reads its flags without a check.
        /// </summary>
        public XDbContext(string database, DbContextOptions options, XDataServiceConfiguration config, XEntityRegisterarHandlerService dynamicEntityHandlers, string[] dynamicEntityRegisterarsNames = null)
            : base(options)
        {
            this.config = config;
            this.database = database;

            this.dynamicEntityHandlers = dynamicEntityHandlers;
            this.dynamicEntityRegisterarsNames = dynamicEntityRegisterarsNames;

            if (!dynamicEntityHandlers.IsNull())
            {
                dynamicEntityHandlers.HandleRegisteredEntities();
                var registeredEntities = dynamicEntityHandlers.GetEntityTypes(dynamicEntityRegisterarsNames);

                foreach (var entity in registeredEntities)
                {
                    try
                    {
                        // Picks the parameterless Set<TEntity> overload; a type that breaks its
                        // constraint makes MakeGenericMethod throw, which the empty catch ignores.
                        var setMethod = typeof(XDbContext).GetMethod("Set", new Type[] { })
                            .MakeGenericMethod(entity);

                        if (!setMethod.IsNull())
                        {
                            setMethod.Invoke(this, null);
                        }
                    }
                    catch { }
                }
            }

            // Runs last: building the model reads config and the registered entities set above.
            try
            {
                // Exceptions from creating or migrating the database are discarded, so
                // construction still succeeds.
                Database.EnsureCreated();
                Database.Migrate();
            }
            catch { }
        }

        #endregion Construction

        #region Methods (Public)

        public XDataBaseConfiguration GetDatabaseConfiguration()
        {
            // Matches the name ignoring case; when no key matches, the Value of a default pair is
            // returned.
            var dbConfig = config.Databases.FirstOrDefault(db => string.Equals(db.Key, database, StringComparison.InvariantCultureIgnoreCase)).Value;

            return dbConfig;
        }

        public override DbSet<TEntity> Set<TEntity>()
        {
            return base.Set<TEntity>();
        }

        #endregion Methods (Public)

        #region Methods (Protected)

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            /// Apply Users Configuration
            OnXModelCreating(modelBuilder);

            /// Apply External Configuration
            modelBuilder.ApplyConfigurationsFromAssembly(typeof(XDbContext).Assembly);

            /// Register Dynamic Entities
            if (!dynamicEntityHandlers.IsNull())
            {
                /// Register DynamicEntities
                var dynamicEntities = dynamicEntityHandlers.GetEntityTypes(dynamicEntityRegisterarsNames);
                // Each dynamic type is added as an entity before the handler applies their
                // configurations.
                foreach (var entity in dynamicEntities)
                {
                    modelBuilder.Entity(entity);
                }

                ///Apply Dynamic Entities Configurations
                dynamicEntityHandlers.HandleApplyRegisteredEntitiesConfigurations(modelBuilder, dynamicEntityRegisterarsNames);
            }

            /// Required By .Net Core
            base.OnModelCreating(modelBuilder);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            /// Optional
            if (config.EnableDetailedErrors)
            {
                optionsBuilder.EnableDetailedErrors();
            }

            /// Optional
            if (config.EnableSensitiveDataLogging)
            {
                optionsBuilder.EnableSensitiveDataLogging();
            }

            // Sets the default for every query of this context: TrackAll when enabled, otherwise
            // NoTracking.
            if (config.EnableTracking)
            {
                optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.TrackAll);
            }
            else
            {
                optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
            }

            OnXConfiguring(optionsBuilder);

            /// Required By .Net Core
            base.OnConfiguring(optionsBuilder);
        }

        #endregion Methods (Protected)
    }
}
