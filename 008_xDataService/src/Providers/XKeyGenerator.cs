/*
 * Base contract for key generators: create a key for an entity type from its repository, and
 * report whether a key counts as unset.
 */
using xDataService.Interfaces;

namespace xDataService.Providers
{
    public abstract class XKeyGenerator<TEntity, TKey> : IXKeyGenerator<TEntity, TKey>
        where TEntity : xModels.Base.XBaseEntity<TKey>
    {
        public abstract Task<TKey> GenerateKey(IXBaseRepository<TEntity, TKey> repository, CancellationToken cancellationToken = default);

        public abstract bool IsEmpty(TKey id);
    }
}
