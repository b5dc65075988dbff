/*
 * Declares the HTTP layer that identity providers share. It exposes the base URL, a logger,
 * default timeout and buffering sizes, and a validation provider. It builds HttpClient or
 * RestSharp clients from either a token pair or user claims, and turns endpoint enums or literal
 * URLs into request URLs and RestSharp requests. A request then runs as a typed body, as a wrapped
 * response, or as a raw stream.
 */
using Microsoft.Extensions.Configuration;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using xCommons.Providers;
using xHttpService.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Models;
using xIdentityService.Models;

namespace xIdentityService.Interfaces
{
    public interface IXBaseIdentityHttpProvider
    {
        #region Properties

        string BaseUrl { get; }
        Microsoft.Extensions.Logging.ILogger Logger { get; }
        string XPoweredValue { get; }

        int DefaultClientTimeout { get; }
        int DefaultBufferingChunckSize { get; }

        XValidationProvider ValidationProvider { get; }

        #endregion Properties

        #region Http

        /// <summary>
        /// Both client factory overloads default their single argument to null, so a call with no
        /// argument matches both and does not compile. Pass a typed value or a cast null to choose
        /// one. GetRestClient below follows the same rule.
        /// </summary>
        System.Net.Http.HttpClient GetHttpClient(XTokenResponse tokens = null);
        System.Net.Http.HttpClient GetHttpClient(XUserClaimsInfoDto userInfo = null);

        #endregion Http

        #region RestSharp

        RestSharp.RestClient GetRestClient(XTokenResponse tokens = null);
        RestSharp.RestClient GetRestClient(XUserClaimsInfoDto userInfo = null);

        RestSharp.RestRequest GetRestRequet(Enum endpoint, bool addXPoweredValue = true,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null, IDictionary<string, string> queryStrings = null);

        /// <summary>
        /// Returns only the body as T. RunRestRequestByResponse returns the
        /// XBaseRestResponse&lt;T&gt; wrapper instead. supportRefreshingTokens defaults to true
        /// here, while IXIdentityProvider.RunRestRequest defaults it to false.
        /// </summary>
        Task<T> RunRestRequest<T>(RestSharp.RestClient client, RestSharp.RestRequest request, XHttpMethod method,
            bool supportRefreshingTokens = true, CancellationToken cancellationToken = default);

        /// <summary>
        /// The default buffer length works out to 8 * 1024 + 2 = 8194. Unlike the RestSharp
        /// runners, it takes the endpoint and tokens directly, not a prepared client and request.
        /// </summary>
        Task<Stream> StreamData(Enum endpoint, int bufferLength = 8 * 1024 + 2, bool addXPoweredValue = true,
            XTokenResponse tokens = null, IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null, IDictionary<string, string> queryStrings = null, CancellationToken cancellationToken = default);

        Task<XBaseRestResponse<T>> RunRestRequestByResponse<T>(RestSharp.RestClient client,
            RestSharp.RestRequest request, XHttpMethod method, bool supportRefreshingTokens = true,
            CancellationToken cancellationToken = default);

        string GetUserSelectByParam(XActionRequest model, bool forceNotNull = true,
            ICollection<XUserSelectBy> excludes = null);

        #endregion RestSharp

        #region Tokens

        /// <summary>
        /// The userInfo argument is optional and defaults to null.
        /// </summary>
        XTokenResponse ToTokenResponse(XUserClaimsInfoDto userInfo = null);
        #endregion Tokens

        #region Urls

        /// <summary>
        /// The two overloads differ only in the first parameter, an endpoint enum or a literal URL.
        /// attachBaseUrl defaults to false in both.
        /// </summary>
        string PrepareUrl(Enum endpoint, bool attachBaseUrl = false,
            IDictionary<string, string> @params = null, IDictionary<string, string> queryStrings = null);
        string PrepareUrl(string url, bool attachBaseUrl = false, IDictionary<string, string> @params = null,
            IDictionary<string, string> queryStrings = null);

        #endregion Urls
    }
}
