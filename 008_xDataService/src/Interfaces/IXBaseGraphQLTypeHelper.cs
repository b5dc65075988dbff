using xModels.Base;

namespace xDataService.Interfaces
{
    public interface IXBaseGraphQLTypeHelper<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        string GetInQuerySingleName();
        string GetInQueryCollectionName();
        string GetFindOneName();
        string GetFindManyName();
        string GetQueryName();
        string GetCountName();
        string GetExistsName();
        /// <summary>
        /// Name of the public string property of TEntity that the find fields compare.
        /// </summary>
        string GetGraphQLFindSearchProperty();

        /// <summary>
        /// baseGraphPath is optional and may be null, so implementations must cope without a base
        /// path.
        /// </summary>
        string GetGraphQLPath(string baseGraphPath = null);
    }
}
