/*
 * Groups three const strings naming configuration nodes; const values are compiled into each
 * caller, and the struct holds no instance data.
 */
#pragma warning disable CA1815 // Override equals and operator equals on value types
namespace xDataService.Constants
{
    public struct ConfigurationNodeNames
    {
        public const string DB_PROVIDER_NODE = "XDBProvider";
        public const string DATA_SERVICE_NODE = "DataServiceConfiguration";
        public const string DATA_SERVICE_DB_SEED_NODE = "DbSeeder";
    }
}
#pragma warning restore CA1815 // Override equals and operator equals on value types
