using GraphQL.DataLoader;
using GraphQL.Types;
using xDataService.Models;
using xModels.Base;

namespace xDataService.GraphQL
{
    public class XBaseGraphQLEventType<TEntity, TKey, TGraphType> : ObjectGraphType<XBaseEventModel<TEntity>>
        where TEntity : XBaseEntity<TKey>
        where TGraphType : IGraphType
    {
        public XBaseGraphQLEventType()
        {
            // An entity class named Order gives the GraphQL type name OrderEventType.
            Name = typeof(TEntity).Name + "EventType";
            // TGraphType is passed explicitly because TEntity is a model class, not a GraphQL
            // type.
            Field<TEntity>(x => x.Model, type: typeof(TGraphType));
        }  
    }
}
