/*
 * Gives every entity's GraphQL object type a name built from the entity and the shared Id and
 * Deleted fields.
 */
using GraphQL.Types;
using xDataService.Interfaces;
using xModels.Base;

namespace xDataService.GraphQL
{
    public abstract class XBaseGraphObjectType<TEntity, TKey> : ObjectGraphType<TEntity>
        where TEntity : XBaseEntity<TKey>
    {

        public XBaseGraphObjectType()
        {
            // Entity Order yields OrderGraphType.
            this.Name = typeof(TEntity).Name + "GraphType";
            this.Field(x => x.Id);
            this.Field(x => x.Deleted);
        }
    }
}
