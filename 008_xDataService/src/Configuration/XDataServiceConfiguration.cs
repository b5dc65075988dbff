/*
 * Holds the data service settings: global flags, a GraphQL base path of /graphql, paging limits,
 * the seeding mode and named databases, each with a provider, connection string and seed items.
 * Every property has a default, so an empty instance has every flag off and seeding set to None.
 */
using System.Collections.Generic;
using xDataService.Constants;

namespace xDataService.Configuration
{
    public class XDataBaseConfiguration
    {
        public XDbProviders Provider { get; set; } = default;
        public string ConnectionString { get; set; } = default;
        public IDictionary<string, List<object>> SeedItems { get; set; } = new Dictionary<string, List<object>>();
    }

    public class XDataServiceConfiguration
    {
        public bool EnableSoftDelete { get; set; } = false;
        public string GraphQLBasePath { get; set; } = "/graphql";
        public IDictionary<string, XDataBaseConfiguration> Databases { get; set; } = new Dictionary<string, XDataBaseConfiguration>();
        public XDbSeedingMode SeedingMode { get; set; } = XDbSeedingMode.None;
        public bool EnableTracking { get; set; } = false;
        public bool EnableDetailedErrors { get; set; } = false;
        public bool EnableSensitiveDataLogging { get; set; } = false;
        public PagingConfiguration PagingConfiguration { get; set; } = new PagingConfiguration();
    }

    public class PagingConfiguration
    {
        /// <summary>
        /// These three defaults are copied from the static fields of XDataServiceConstants when
        /// each instance is created, so changing those fields later affects only instances made
        /// afterwards.
        /// </summary>
        public int DefaultPageSize { get; set; } = XDataServiceConstants.DEFAULT_PAGE_SIZE;
        public int MaxAvailablePageSize { get; set; } = XDataServiceConstants.MAX_AVAILABLE_PAGE_SIZE;
        public int MinAvailablePageSize { get; set; } = XDataServiceConstants.MIN_AVAILABLE_PAGE_SIZE;
    }
}
