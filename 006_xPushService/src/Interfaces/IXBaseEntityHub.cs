/*
 * Entity-level counterpart of IXBaseDtoHub: the same seven action methods, named after
 * XBaseEntityHubAction members, taking TEntity or a sequence of TEntity instead of DTOs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using xModels.Base;

namespace xPushService.Interfaces
{
	public interface IXBaseEntityHub<TEntity, TKey>
		where TEntity : XBaseEntity<TKey>
	{
		Task Add(TEntity entity, CancellationToken cancellationToken = default);
		Task AddOrUpdate(TEntity entity, CancellationToken cancellationToken = default);
		Task AddMany(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

		Task Delete(TEntity entity, CancellationToken cancellationToken = default);
		Task DeleteMany(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

		Task Update(TEntity entity, CancellationToken cancellationToken = default);
		Task UpdateMany(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);
	}
}
