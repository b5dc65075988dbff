/*
 * Declares a store of XTokenResponse pairs looked up by access token. It covers existence checks,
 * retrieval, add, update, add-or-update and removal. Every method returns a bool except
 * RetrieveToken, which returns the stored pair.
 */
using System.Threading.Tasks;
using xIdentityModels.Models;

namespace xIdentityService.Interfaces
{
    public interface IXTokenProvider
    {
        Task<bool> IsTokenExists(string accessToken);
        Task<bool> IsTokenExists(XTokenResponse tokens);

        Task<bool> RemoveToken(string accessToken);
        Task<bool> RemoveToken(XTokenResponse tokens);

        Task<XTokenResponse> RetrieveToken(string accessToken);

        Task<bool> AddToken(XTokenResponse tokens);
        Task<bool> UpdateToken(XTokenResponse tokens);
        Task<bool> AddOrUpdateToken(XTokenResponse tokens);
    }
}
