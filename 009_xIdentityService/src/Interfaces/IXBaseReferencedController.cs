/*
 * Defines two contracts for linking an entity keyed by TKey to references held for other
 * providers. The controller contract maps the operations onto GET, POST and DELETE routes under
 * {id}. It receives the foreign id as an untyped query value. The service contract has the same
 * four operations in generic form: it takes the foreign id as TReferenceKey and also accepts user
 * claims and a connection id.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Models;
using xHttpService.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Models;
using xModels.Base;

namespace xIdentityService.Interfaces
{
    /// <summary>
    /// TEntity must derive from XBaseEntity&lt;TKey&gt;, so the route id and the entity key share
    /// the type TKey.
    /// </summary>
    public interface IXBaseReferencedController<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        #region IntReference

        [HttpGet("{id}/Reference/IsProvidedFor")]
        Task<ActionResult<bool>> IsProvidedFor([FromRoute] TKey id, [FromQuery] string providedFor, [FromQuery] object forProvidedId, CancellationToken cancellationToken = default);

        /// <summary>
        /// forIndex is read from the query string and is 0 when omitted. RemoveReference below uses
        /// the same default.
        /// </summary>
        [HttpPost("{id}/Reference")]
        Task<ActionResult> AddReference([FromRoute] TKey id,
            [FromQuery] string providedFor, [FromQuery] object forProvidedId, [FromQuery] int forIndex = 0, CancellationToken cancellationToken = default);

        [HttpDelete("{id}/Reference")]
        Task<ActionResult> RemoveReference([FromRoute] TKey id,
            [FromQuery] string providedFor, [FromQuery] object forProvidedId, [FromQuery] int forIndex = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// References come back keyed by string whatever TKey is, and the service's GetReferences
        /// has the same return type.
        /// </summary>
        [HttpGet("{id}/References")]
        Task<ActionResult<IEnumerable<XReference<string>>>> GetReferences([FromRoute] TKey id, [FromQuery] string providedFor, CancellationToken cancellationToken = default);

        #endregion IntReference
    }

    public interface IXBaseReferenced<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        /// <summary>
        /// Takes a provider name and a typed foreign id and returns a single string.
        /// </summary>
        string GetIdentifier<TReferenceKey>(string providedFor, TReferenceKey forProvidedId);

        #region IntReference

        Task<bool> IsProvidedFor<TReferenceKey>(string providedFor, TReferenceKey forProvidedId, TKey id, CancellationToken cancellationToken = default);

        /// <summary>
        /// userInfo and connectionId both default to null. The controller form of this call has no
        /// way to pass either.
        /// </summary>
        Task AddReference<TReferenceKey>(string providedFor, TReferenceKey forProvidedId, TKey id,
            int forIndex = 0,
            XUserClaimsInfoDto userInfo = default, string connectionId = default, CancellationToken cancellationToken = default);

        Task RemoveReference<TReferenceKey>(string providedFor, TReferenceKey forProvidedId, TKey id,
            int forIndex = 0,
            XUserClaimsInfoDto userInfo = default, string connectionId = default, CancellationToken cancellationToken = default);

        Task<IEnumerable<XReference<string>>> GetReferences(string providedFor, TKey id, CancellationToken cancellationToken = default);

        #endregion IntReference
    }
}
