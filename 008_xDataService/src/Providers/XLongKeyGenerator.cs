/*
 * Makes long keys one above the highest Id in the repository, reading all items to find it.
 */
using xCommons.Extensions;

using xDataService.Extensions;
using xDataService.Interfaces;

namespace xDataService.Providers
{
    public class XLongKeyGenerator<TEntity> : XKeyGenerator<TEntity, long>, IXKeyGenerator<TEntity, long>
        where TEntity : xModels.Base.XBaseEntity<long>
    {
        public override async Task<long> GenerateKey(IXBaseRepository<TEntity, long> repository, CancellationToken cancellationToken = default)
        {
            var items = (await repository.GetAllAsync(true)).OrderByDescending("Id");
            var last = items.FirstOrDefault();
            // With no items the first key is 1; with a highest Id of 41 the next key is 42.
            var result = last.IsNull() ? 1L : last.Id + 1;

            return result;
        }

        public override bool IsEmpty(long id)
        {
            // Zero and negative ids count as empty.
            var result = id <= 0;
            return result;
        }
    }
}
