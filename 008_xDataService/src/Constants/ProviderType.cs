/*
 * Gives five database providers upper-case const string names, one per XDbProviders member other
 * than None; only the name links them, not the numeric value.
 */
#pragma warning disable CA1815 // Override equals and operator equals on value types

namespace xDataService.Constants
{
    public struct ProviderType
    {
        public const string MySQL = "MYSQL";
        public const string SQLite = "SQLITE";
        public const string Oracle = "ORACLE";
        public const string MongoDB = "MONGODB";
        public const string SQLServer = "SQLSERVER";
    }
}
#pragma warning restore CA1815 // Override equals and operator equals on value types
