using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using xCommons.Extensions;
using xDataService.Configuration;
using xDataService.Interfaces;
using xModels.Base;

namespace xDataService.Providers
{
    /// <summary>
    /// Base seeder for one entity type in one configured database; the entity name, database name
    /// and repository are passed in.
    /// </summary>
    public abstract class XBaseDbSeeder<TEntity, TKey> : IXBaseDbSeeder<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        #region IXBaseDbSeeder Members

        public string Entity { get; }
        public string Database { get; }
        public IXBaseRepository<TEntity, TKey> Repository { get; }
        public XDataServiceConfiguration DataServiceConfiguration { get; }

        #endregion

        #region Cosntructors

        public XBaseDbSeeder(string entity,
                             string database,
                             IXBaseRepository<TEntity, TKey> repository,
                             XDataServiceConfiguration dataServiceConfiguration)
        {
            Entity = entity;
            Database = database;
            Repository = repository;
            DataServiceConfiguration = dataServiceConfiguration;
        }

        #endregion

        #region IXBaseDbSeeder Members

        /// <summary>
        /// Seeding
        /// </summary>
        public async Task Seed()
        {
            // Seeding runs only when the mode is not None and the configuration has at least
            // one item for this database and entity. This check also keeps the dictionary lookups
            // below from throwing on a missing key.
            bool isSeedable = DataServiceConfiguration.SeedingMode != Constants.XDbSeedingMode.None &&
                              DataServiceConfiguration.Databases.Any(
                                                                     db => db.Key == Database &&
                                                                           db.Value.SeedItems.Any(
                                                                             si => si.Key == Entity &&
                                                                                   si.Value.HasChild()));
            if (!isSeedable)
                return;

            List<object> seedItems =
                DataServiceConfiguration.Databases[Database].SeedItems[Entity].ToList();

            foreach (object seedItem in seedItems)
            {
                // Any failure in conversion, lookup or saving skips only this seed item, and the
                // remaining items still run.
                try
                {
                    // Round-trips the configured object through JSON to turn it into a TEntity.
                    TEntity entity = seedItem.ToJSON().FromJSON<TEntity>();
                    bool seedingExists = false;
                    TEntity seedingExistsItem = null;

                    //Prüfen ob Seeding bereits in DB vorhanden ist
                    IAsyncEnumerable<TEntity> entities = Repository.GetAllAsAsyncEnumerable();
                    // The whole repository is read again for every seed item.
                    await foreach (TEntity dbEntity in entities)
                    {
                        // Id and Deleted are left out of the comparison, so a stored record that
                        // differs only in its key or deletion flag still counts as this seed item.
                        seedingExists = dbEntity.IsSameContent(entity,
                                                              otherPropertyNamesToIgnore: new List<string>
                                                                                          {
                                                                                              nameof(XBaseEntity<TKey>
                                                                                                    .Id),
                                                                                              nameof(XBaseEntity<TKey>
                                                                                                  .Deleted)
                                                                                          });
                        // The first matching record wins, and later records are not checked.
                        if (seedingExists)
                        {
                            seedingExistsItem = dbEntity;
                            break;
                        }
                    }

                    //Wenn Seeder nicht vorhanden, dann Eintrag anlegen
                    Constants.XDbSeedingMode seedingMode = DataServiceConfiguration.SeedingMode;
                    // Any mode other than these two leaves the database unchanged for this item.
                    switch (seedingMode)
                    {
                        case Constants.XDbSeedingMode.AddIfNotExists:
                            if (!seedingExists)
                                //Seeder anlegen
                                seedingExistsItem = await Repository.AddAsync(entity);
                            break;
                        // Copies the seed values onto the found record with Id and Deleted
                        // excluded, then saves it.
                        case Constants.XDbSeedingMode.AddOrUpdate:
                            //Seeder aktualisieren
                            seedingExistsItem = (seedingExistsItem ?? entity).UpdateData(entity,
                                                                           otherPropertyNamesToIgnore:
                                                                           new List<string>
                                                                           {
                                                                               nameof(XBaseEntity<TKey>.Id),
                                                                               nameof(XBaseEntity<TKey>.Deleted)
                                                                           });
                            await Repository.AddOrUpdateAsync(seedingExistsItem);
                            break;
                    }
                }
                catch
                {
                    //Da die Prüfung nicht immer klappt, werden die Events schlichtweg ignoriert
                }
            }
        }

        #endregion
    }
}
