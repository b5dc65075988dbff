using GraphQL.Types;
using xDataService.Models;

namespace xDataService.Constants
{
    public static class XGraphQLHelper
    {
        /// <summary>
        /// Builds a new argument on every call, so each field gets its own "id" instance.
        /// </summary>
        public static QueryArgument<TKey> GetIdArgument<TKey>() where TKey : IGraphType
        {
            var idArgument = new QueryArgument<TKey>()
            {
                Name = "id",
                Description = "the id of entity, which you want to retrieve ...",
            };
            return idArgument;
        }

        /// <summary>
        /// Created once and shared by every field that uses it. Omitting the argument defaults to
        /// ignoring soft-deleted items.
        /// </summary>
        public static QueryArgument<BooleanGraphType> IgnoreSoftDeletedArgument = new QueryArgument<BooleanGraphType>()
        {
            Name = "ignoreSoftDeleteds",
            DefaultValue = true,
            Description = "determines result should ignore soft deleted items or not ...",
        };

        public static QueryArgument<StringGraphType> SearchQueryArgument = new QueryArgument<StringGraphType>()
        {
            Name = "searchQuery",
            Description = "the value which had to looking for ...",
        };

        /// <summary>
        /// Built anew on every read, with a new default XQuery: a schema binds the argument to its
        /// own XGraphQueryType instance, and a scoped schema is built again for every request.
        /// </summary>
        public static QueryArgument<XGraphQueryType> QueryArgument => new QueryArgument<XGraphQueryType>()
        {
            Name = "query",
            DefaultValue = new xModels.Dtos.XQuery(),
            Description = "determines query structure info for retrieving data ...",
        };
    }
}
