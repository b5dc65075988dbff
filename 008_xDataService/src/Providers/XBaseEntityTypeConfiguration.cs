/*
 * Base class for EF Core configurations of a single entity; its constraint admits only
 * XBaseEntity<TKey> types, and each subclass must implement Configure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using xModels.Base;

namespace xDataService.Providers
{
    public abstract class XBaseEntityTypeConfiguration<TEntity, TKey> : IEntityTypeConfiguration<TEntity> where TEntity : XBaseEntity<TKey>
    {
        public abstract void Configure(EntityTypeBuilder<TEntity> builder);
    }
}
