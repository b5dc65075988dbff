/*
 * Makes string keys from the text form of a Guid, sequential when a generator is injected and
 * random otherwise.
 */
using static xCommons.Extensions.CommonExtensions;

using xDataService.Interfaces;

namespace xDataService.Providers
{
    public class XStringKeyGenerator<TEntity> : XKeyGenerator<TEntity, string>, IXKeyGenerator<TEntity, string>
        where TEntity : xModels.Base.XBaseEntity<string>
    {
        private readonly IXSequentialGuid sequentialGuid;

        public XStringKeyGenerator(IXSequentialGuid sequentialGuid = null)
        {
            this.sequentialGuid = sequentialGuid;
        }

        public async override Task<string> GenerateKey(IXBaseRepository<TEntity, string> repository, CancellationToken cancellationToken = default)
        {
            // Runs synchronously; the await only satisfies the async signature, and neither the
            // repository nor the token is read.
            await Task.CompletedTask;
            if(this.sequentialGuid.IsNull())
            {
                return Guid.NewGuid().ToString();
            }

            return this.sequentialGuid.Next().ToString();
        }

        public override bool IsEmpty(string id)
        {
            // Whether the id counts as empty is decided by the IsNullOrEmpty extension from
            // CommonExtensions.
            return id.IsNullOrEmpty();
        }
    }
}
