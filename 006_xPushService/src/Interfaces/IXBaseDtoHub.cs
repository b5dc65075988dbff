/*
 * Declares hub methods that take DTOs, one for each XBaseEntityHubAction member and named after
 * it; single-item actions take one DTO and the Many variants take a sequence.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using xModels.Base;

namespace xPushService.Interfaces
{
	public interface IXBaseDtoHub<TEntity, TDto, TKey>
		where TEntity : XBaseEntity<TKey>
		where TDto : XBaseEntityDto<TKey>
	{
		Task Add(TDto item, CancellationToken cancellationToken = default);
		Task AddOrUpdate(TDto item, CancellationToken cancellationToken = default);
		Task AddMany(IEnumerable<TDto> items, CancellationToken cancellationToken = default);

		Task Delete(TDto item, CancellationToken cancellationToken = default);
		Task DeleteMany(IEnumerable<TDto> items, CancellationToken cancellationToken = default);

		Task Update(TDto item, CancellationToken cancellationToken = default);
		Task UpdateMany(IEnumerable<TDto> items, CancellationToken cancellationToken = default);
	}
}
