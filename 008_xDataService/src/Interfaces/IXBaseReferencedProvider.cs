/*
 * Declares a provider that reads and changes the models referenced by one owner, identified by
 * providedForId, and gives its own name in Provider. Reads, counts and paged queries are scoped to
 * that owner, and the add and remove overloads take either the owner's id or a full XReference,
 * plus an optional connection id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Models;
using xModels.Dtos;

namespace xDataService.Interfaces
{
    public interface IXBaseReferencedProvider<TModel, TKey>
    {
        string Provider { get; }
        /// <summary>
        /// forIndex defaults to 0 when the caller does not pass it.
        /// </summary>
        Task<TModel> GetReference(TKey providedForId, int forIndex = 0, CancellationToken cancellationToken = default);
        Task<IEnumerable<TModel>> GetAllReferences(TKey providedForId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the XReference links themselves rather than the referenced models.
        /// </summary>
        Task<IEnumerable<XReference<TKey>>> GetAllReferencings(TKey providedForId, CancellationToken cancellationToken = default);
        
        Task<int> CountReferences(TKey providedForId, CancellationToken cancellationToken = default);
        Task<XQueryResult<TModel>> QueryReferences(XQuery query, TKey providedForId, CancellationToken cancellationToken = default);

        Task<bool> AddReference(TModel model, TKey providedForId, string connectionId = null, CancellationToken cancellationToken = default);
        Task<bool> AddReference(TModel model, XReference<TKey> reference, string connectionId = null, CancellationToken cancellationToken = default);

        Task<bool> RemoveReference(TModel model, TKey providedForId, string connectionId = null, CancellationToken cancellationToken = default);
        Task<bool> RemoveReference(TModel model, XReference<TKey> reference, string connectionId = null, CancellationToken cancellationToken = default);
        Task<bool> RemoveReferences(TKey providedForId, string connectionId = null, CancellationToken cancellationToken = default);
    }
}
