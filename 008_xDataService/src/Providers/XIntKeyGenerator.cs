/*
 * Makes int keys one above the highest Id that the repository holds, starting at 1.
 */
using xCommons.Extensions;

using xDataService.Extensions;
using xDataService.Interfaces;

namespace xDataService.Providers
{
    public class XIntKeyGenerator<TEntity> : XKeyGenerator<TEntity, int>, IXKeyGenerator<TEntity, int>
        where TEntity : xModels.Base.XBaseEntity<int>
    {
        public override async Task<int> GenerateKey(IXBaseRepository<TEntity, int> repository, CancellationToken cancellationToken = default)
        {
            // For example, stored Ids 3, 9 and 5 sort with 9 first, so the next key is 10; no
            // items gives 1.
            var items = (await repository.GetAllAsync(true)).OrderByDescending("Id");
            var last = items.FirstOrDefault();
            var result = last.IsNull() ? 1 : last.Id + 1;

            return result;
        }

        public override bool IsEmpty(int id)
        {
            // Zero and negative ids count as empty.
            var result = id <= 0;
            return result;
        }
    }
}
