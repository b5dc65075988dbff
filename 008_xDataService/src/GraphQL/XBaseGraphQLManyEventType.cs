using System.Collections.Generic;
using GraphQL.Types;
using xDataService.Models;
using xModels.Base;

namespace xDataService.GraphQL
{
    /// <summary>
    /// The event type of the Many subscription fields: one event per batch, whose model is the
    /// list of the batch's entities.
    /// </summary>
    public class XBaseGraphQLManyEventType<TEntity, TKey, TGraphType> : ObjectGraphType<XBaseEventModel<IEnumerable<TEntity>>>
        where TEntity : XBaseEntity<TKey>
        where TGraphType : IGraphType
    {
        public XBaseGraphQLManyEventType()
        {
            Name = typeof(TEntity).Name + "ManyEventType";
            Field<IEnumerable<TEntity>>(x => x.Model, type: typeof(ListGraphType<TGraphType>));
        }
    }
}
