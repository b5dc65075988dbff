using global::GraphQL;
using global::GraphQL.Types;
using xDataService.Constants;
using xModels.Dtos;

namespace xDataService.Extensions
{
    /// <summary>
    /// XDataService GraphQL extensions methods.
    /// </summary>
    public static class XGraphQLExtensions
    {
        /// <summary>
        /// Get Id argument from GraphQL IResolveFieldContextGeneric
        /// </summary>
        /// <typeparam name="TKey">The Id Type</typeparam>
        /// <param name="source">The current GraphQL resolved context</param>
        /// <returns>The Id argument value</returns>
        public static TKey GetIdArgument<TKey>(this IResolveFieldContext<object?> source) =>
            source.GetArgument<TKey>(XGraphQLHelper.GetIdArgument<IntGraphType>().Name)!;

        /// <summary>
        /// Get IgnoreSoftDeleted argument from GraphQL IResolveFieldContextGeneric
        /// </summary>
        /// <param name="source">The current GraphQL resolved context</param>
        /// <returns>The IgnoreSoftDeleted argument value</returns>
        public static bool GetIgnoreSoftDeletedArgument<T>(this IResolveFieldContext<T> source) =>
            source.GetArgument(XGraphQLHelper.IgnoreSoftDeletedArgument.Name, false);

        /// <summary>
        /// Get SearchQuery argument from GraphQL IResolveFieldContextGeneric
        /// </summary>
        /// <param name="source">The current GraphQL resolved context</param>
        /// <returns>The SearchQuery argument value</returns>
        public static string? GetSearchQueryArgument<T>(this IResolveFieldContext<T> source) =>
            source.GetArgument<string?>(XGraphQLHelper.SearchQueryArgument.Name)!;

        /// <summary>
        /// Get Query argument from GraphQL IResolveFieldContextGeneric
        /// </summary>
        /// <param name="source">The current GraphQL resolved context</param>
        /// <returns>The XQuery argument value</returns>
        public static XQuery GetQueryArgument<T>(this IResolveFieldContext<T> source) =>
            source.GetArgument<XQuery>(XGraphQLHelper.QueryArgument.Name)!;
    }
}
