using System.Linq;
using xCommons.Extensions;
using xDataService.Configuration;
using xDataService.Constants;

namespace xDataService.Extensions
{
    /// <summary>
    /// XDataService configuration extensions methods.
    /// </summary>
    public static class XDataServiceConfigurationExtensions
    {
        /// <summary>
        /// Convert a custom string to a XDataService valid XDbProviders
        /// </summary>
        /// <param name="source">The current custom string of an XDbProviders or empty string</param>
        /// <returns>XDbProviders.None if not supported otherwise respective XDbProviders</returns>
        public static XDbProviders ToDbProvider(this string source)
        {
            if (source.IsNullOrEmpty())
            {
                return XDbProviders.None;
            }

            // The input and each name both pass through ToNormalString, so matching follows
            // that normalization; any other value maps to None.
            source = source.ToNormalString();
            XDbProviders xdbProvider = source == ProviderType.MySQL.ToNormalString() ? XDbProviders.MySQL :
                source == ProviderType.SQLite.ToNormalString() ? XDbProviders.SQLite :
                source == ProviderType.Oracle.ToNormalString() ? XDbProviders.Oracle :
                source == ProviderType.SQLServer.ToNormalString() ? XDbProviders.SQLServer :
                source == ProviderType.MongoDB.ToNormalString() ? XDbProviders.MongoDB :
                XDbProviders.None;
            return xdbProvider;
        }

        /// <summary>
        /// Get the mongo Db Uri with available repository level connection string.
        /// </summary>
        /// <param name="source">The current <XDataBaseConfiguration</param>
        /// <returns>The Mongo db Uri</returns>
        public static string GetMongoDbURI(this XDataBaseConfiguration source)
        {
            var parts = GetConnectionParts(source);
            // The prefix test is case-sensitive, so "uri=" is not found. For example, "Uri=abc;
            // Database=shop" gives "abc".
            string result = parts.Where(p => p.Trim().StartsWith("Uri=")).FirstOrDefault()!;
            // If no part starts with Uri=, result is null here and Replace throws a
            // NullReferenceException.
            result = result.Replace("Uri=", "").Trim();
            return result;
        }
        /// <summary>
        /// Get the mongo Db database name with available repository level connection string.
        /// </summary>
        /// <param name="source">The current <XDataBaseConfiguration</param>
        /// <returns>The Mongo db database name</returns>
        public static string GetMongoDbDatabase(this XDataBaseConfiguration source)
        {
            var parts = GetConnectionParts(source);
            // For example, "Uri=abc; Database=shop" gives "shop"; if there is no Database= part,
            // result is null and the next line throws.
            string result = parts.Where(p => p.Trim().StartsWith("Database=")).FirstOrDefault()!;
            result = result.Replace("Database=", "").Trim();
            return result;
        }

        #region private methods
        private static string[] GetConnectionParts(this XDataBaseConfiguration source)
        {
            // The split has no escaping, so no value can contain ';'. A null ConnectionString
            // throws here.
            var result = source.ConnectionString!.Split(';');
            return result;
        }

        #endregion
    }
}
