/*
 * Keeps token sets in a dictionary keyed by access token, held only for the life of the provider
 * instance. Add refuses an access token that is already stored, Update requires one, and
 * AddOrUpdate checks whether it exists to choose between them. Every method rejects a null or
 * empty access token by returning false or null rather than throwing. Each method completes
 * synchronously despite its Task return type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using xCommons.Extensions;
using xIdentityModels.Models;
using xIdentityService.Interfaces;

namespace xIdentityService.Providers
{
    public class XInMemoryTokenProvider : IXTokenProvider
    {
        /// <summary>
        /// The key is the access token and the value is the whole token set, so the refresh token
        /// and expiry are found by access token alone.
        /// </summary>
        private IDictionary<string, XTokenResponse> tokenStore;

        public XInMemoryTokenProvider()
        {
            tokenStore = new Dictionary<string, XTokenResponse>();
        }

        public async Task<bool> IsTokenExists(string accessToken)
        {
            if (accessToken.IsNullOrEmpty())
            {
                return false;
            }

            var result = tokenStore.Keys.Any(k => k == accessToken);

            return await Task.FromResult(result);
        }

        /// <summary>
        /// Returns false for null tokens or an empty access token; otherwise it reports whether
        /// that access token is a key.
        /// </summary>
        public async Task<bool> IsTokenExists(XTokenResponse tokens)
        {
            if (tokens.IsNull() || tokens.AccessToken.IsNullOrEmpty() || !await IsTokenExists(tokens.AccessToken))
            {
                return false;
            }

            var result = await IsTokenExists(tokens.AccessToken);

            return result;
        }

        public async Task<bool> RemoveToken(string accessToken)
        {
            if (accessToken.IsNullOrEmpty())
            {
                return false;
            }

            var result = tokenStore.Remove(accessToken);

            return await Task.FromResult(result);
        }

        public async Task<bool> RemoveToken(XTokenResponse tokens)
        {
            if (tokens.IsNull() || tokens.AccessToken.IsNullOrEmpty() || !await IsTokenExists(tokens.AccessToken))
            {
                return false;
            }

            var result = await RemoveToken(tokens.AccessToken);

            return result;
        }

        /// <summary>
        /// Returns null both for empty input and for an unknown token, so callers cannot tell the
        /// two apart.
        /// </summary>
        public async Task<XTokenResponse> RetrieveToken(string accessToken)
        {
            if (accessToken.IsNullOrEmpty() || !await IsTokenExists(accessToken))
            {
                return null;
            }

            var result = tokenStore[accessToken];

            return result;
        }

        public async Task<bool> AddToken(XTokenResponse tokens)
        {
            if (tokens.IsNull() || tokens.AccessToken.IsNullOrEmpty() || await IsTokenExists(tokens.AccessToken))
            {
                return false;
            }

            // Dictionary.Add throws on a duplicate key, so a token that appears between the check
            // above and this line yields false instead of an exception.
            try
            {
                tokenStore.Add(tokens.AccessToken, tokens);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> UpdateToken(XTokenResponse tokens)
        {
            if (tokens.IsNull() || tokens.AccessToken.IsNullOrEmpty() || !await IsTokenExists(tokens.AccessToken))
            {
                return false;
            }

            try
            {
                // Indexer assignment replaces the stored set for this access token.
                tokenStore[tokens.AccessToken] = tokens;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> AddOrUpdateToken(XTokenResponse tokens)
        {
            if (tokens.IsNull() || tokens.AccessToken.IsNullOrEmpty())
            {
                return false;
            }

            try
            {
                bool isExists = await IsTokenExists(tokens);

                if (isExists)
                {
                    return await UpdateToken(tokens);
                }

                return await AddToken(tokens);
            }
            catch
            {
                return false;
            }
        }
    }
}
