/*
 * Produces Guid keys, taken from the injected sequential generator when one is given and from
 * Guid.NewGuid otherwise.
 */
using xCommons.Extensions;

using xDataService.Interfaces;

namespace xDataService.Providers
{
    public class XGuidKeyGenerator<TEntity> : XKeyGenerator<TEntity, Guid>, IXKeyGenerator<TEntity, Guid>
        where TEntity : xModels.Base.XBaseEntity<Guid>
    {
        private readonly IXSequentialGuid sequentialGuid;

        public XGuidKeyGenerator(IXSequentialGuid sequentialGuid = null)
        {
            this.sequentialGuid = sequentialGuid;
        }

        public override async Task<Guid> GenerateKey(IXBaseRepository<TEntity, Guid> repository, CancellationToken cancellationToken = default)
        {
            // The choice runs on a thread-pool task that honours the cancellation token before it
            // starts; the repository argument is not read.
            var result = await Task.Run(() =>
            {
                if(this.sequentialGuid.IsNull())
                {
                    return Guid.NewGuid();
                }

                return this.sequentialGuid.Next();
            }, cancellationToken);

            return result;
        }

        public override bool IsEmpty(Guid id)
        {
            // The id counts as empty when the IsNull or IsDefaultGuid extension reports true.
            var result = id.IsNull() || id.IsDefaultGuid();
            return result;
        }
    }
}
