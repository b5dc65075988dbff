/*
 * Declares the HTTP provider contract: a plain HttpClient, and RestSharp clients and requests
 * built from a base URL, tokens, parameters, headers and query strings. RunRestRequest sends a
 * built request through a client using an XHttpMethod and yields a T.
 */
namespace xHttpService.Interfaces
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;

    using RestSharp;

    using xIdentityModels.Models;

    using xHttpService.Configurations;
    using xHttpService.Constants;

    #endregion

    public interface IXHttpProvider
    {
        HttpClient GetHttpClient();

        RestClient GetRestClient(
            string baseUrl = null,
            string poweredByValue = null,
            XTokenResponse tokens = null
        );

        RestRequest GetRestRequet(
            string endpoint,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null,
            IDictionary<string, string> queryStrings = null
        );

        Task<T> RunRestRequest<T>(RestClient client, RestRequest request, XHttpMethod method);

    }
}
