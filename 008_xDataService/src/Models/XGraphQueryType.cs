/*
 * Declares the GraphQL input type named query, which exposes the XQuery filter, detail flag, sort
 * field, sort direction and paging fields to clients.
 */
using GraphQL.Types;

using xDataService.Lang;

using xModels.Dtos;

namespace xDataService.Models
{
    public class XGraphQueryType : InputObjectGraphType<XQuery>
    {
        public XGraphQueryType()
        {
            Name = "query";
            Field(_ => _.Filter);
            Field(_ => _.ContainsDetail);
            Field(_ => _.SortBy);
            Field(_ => _.IsAscending);
            Field(_ => _.Page);
            Field(_ => _.PageSize);
        }
    }
}
