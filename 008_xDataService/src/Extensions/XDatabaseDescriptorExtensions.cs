using xCommons.Extensions;
using xDataService.Constants;
using xDataService.Models;

namespace xDataService.Extensions
{
    /// <summary>
    /// XDataService database descriptor extensions.
    /// </summary>
    public static class XDatabaseDescriptorExtensions
    {
        /// <summary>
        /// Check if database descriptor is valid.
        /// </summary>
        /// <param name="source">The current database descriptor</param>
        /// <returns>True if descriptor is valid</returns>
        public static bool IsValid(this XDatabaseDescriptor source)
        {
            // The short-circuit keeps Name from being read on a null descriptor; a null or empty
            // Name makes the descriptor invalid.
            bool result = !source.IsNull() && !source.Name!.IsNullOrEmpty();
            return result;
        }

        /// <summary>
        /// Check if database provider exists (not a None)
        /// </summary>
        /// <param name="source">The current descriptor</param>
        /// <returns>True if provider exists</returns>
        public static bool HasProvider(this XDatabaseDescriptor source)
        {
            // None counts as no provider, even on a valid descriptor.
            bool result = source.IsValid() && source.Provider != XDbProviders.None;
            return result;
        }

        /// <summary>
        /// Check if context exists (mongoDb will be skip)
        /// </summary>
        /// <param name="source">The current descriptor context</param>
        /// <returns>True if context and provider exists</returns>
        public static bool HasContext(this XDatabaseDescriptor source)
        {
            // MongoDB always reports no context, even when Context is set.
            bool result = source.IsValid() && source.HasProvider() 
                && source.Provider != XDbProviders.MongoDB && !source.Context.IsNull();
            return result;
        }

        /// <summary>
        /// Check if repositories metadata exists (mongo db with out custom collection provider will be false)
        /// </summary>
        /// <param name="source">The current descriptor context</param>
        /// <returns>True if repositories metadata and provider exists</returns>
        public static bool HasRepositories(this XDatabaseDescriptor source)
        {
            // Repositories must be non-null and HasChild must also hold.
            bool result = source.IsValid() && source.HasProvider() 
                && !source.Repositories.IsNull() && source.Repositories.HasChild();
            return result;
        }

        /// <summary>
        /// Check if mongo db default convention (automapper) IConvetionPack for BsonClasses exists.
        /// </summary>
        /// <param name="source">The current descriptor context</param>
        /// <returns>True if repositories metadata and provider exists</returns>
        public static bool HasConventionPacks(this XDatabaseDescriptor source)
        {
            // Only MongoDB descriptors can report convention packs; other providers return false
            // even when ConventionPacks is set.
            bool result = source.IsValid() && source.HasProvider()
                && source.Provider == XDbProviders.MongoDB && !source.ConventionPacks.IsNull();
            return result;
        }
    }
}
