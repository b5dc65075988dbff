/*
 * Declares a store of TModel items referenced from an owner key of type TKey. It supports reads by
 * index, full lists, reference records, counts and paged XQuery results. Adds and removes report
 * their outcome as a bool.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using xDataService.Models;
using xIdentityModels.Models;
using xModels.Dtos;

namespace xIdentityService.Interfaces
{
    public interface IXIdentityBaseReferencedProvider<TModel, TKey>
    {
        #region Properties
        string Provider { get; }
        #endregion Properties

        /// <summary>
        /// forIndex defaults to 0, matching the reference contracts' default.
        /// </summary>
        Task<TModel> GetReference(TKey providedForId, int forIndex = 0);
        Task<IEnumerable<TModel>> GetAllReferences(TKey providedForId);

        Task<IEnumerable<XReference<TKey>>> GetAllReferencings(TKey providedForId);
        Task<int> CountReferences(TKey providedForId);
        Task<XQueryResult<TModel>> QueryReferences(XQuery query, TKey providedForId);

        Task<bool> AddReference(TModel model, TKey providedForId, string connectionId = null, XUserClaimsInfoDto userInfo = null);
        /// <summary>
        /// Add and remove each come in two forms: by the bare owner key, or by a full
        /// XReference&lt;TKey&gt;. connectionId and userInfo are optional in both forms.
        /// </summary>
        Task<bool> AddReference(TModel model, XReference<TKey> reference, string connectionId = null, XUserClaimsInfoDto userInfo = null);

        Task<bool> RemoveReference(TModel model, TKey providedForId, string connectionId = null, XUserClaimsInfoDto userInfo = null);
        Task<bool> RemoveReference(TModel model, XReference<TKey> reference, string connectionId = null, XUserClaimsInfoDto userInfo = null);
        /// <summary>
        /// Takes only the owner key, with no model, unlike the RemoveReference overloads.
        /// </summary>
        Task<bool> RemoveReferences(TKey providedForId, string connectionId = null, XUserClaimsInfoDto userInfo = null);
    }
}
