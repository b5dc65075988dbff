using GraphQL.Types;
using xModels.Base;

namespace xDataService.Interfaces
{
    /// <summary>
    /// Marker of the GraphQL query type of one entity.
    /// </summary>
    public interface IXBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey> : IObjectGraphType
        where TEntity : XBaseEntity<TKey>
        where TGraph : IGraphType
        where TGraphKey : IGraphType
    {
    }
}
