/*
 * Maps a paged XQueryResult to a GraphQL object type with its items, paging counters and total
 * counts before and after filtering.
 */
using GraphQL.Types;

using xDataService.Lang;

using xModels.Dtos;

namespace xDataService.Models
{
    public class XGraphQueryResult<TEntity, TGraph> : ObjectGraphType<XQueryResult<TEntity>>
        where TGraph : IGraphType
    {
        public XGraphQueryResult()
        {
            // For a TGraph class named OrderType the type is named OrderTypeQueryResult, so each
            // graph type gets its own name.
            this.Name = $"{typeof(TGraph).Name}QueryResult";
            this.Field<ListGraphType<TGraph>>("Items");
            this.Field(x => x.Page);
            this.Field(x => x.PageSize);
            this.Field(x => x.TotalPages);
            this.Field(x => x.TotalFilteredItems).Description(Resource.FieldTotalItemAfterFilter);
            this.Field(x => x.TotalItems).Description(Resource.FieldTotalItemBeforeFilter);
        }
    }
}
