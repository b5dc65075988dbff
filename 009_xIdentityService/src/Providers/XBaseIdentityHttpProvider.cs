/*
 * Builds HTTP clients and requests for identity-aware calls, attaching bearer, refresh_token and
 * expires_at headers from an XTokenResponse, and sends them against BaseUrl. RestSharp calls go
 * through GetRestClient, then GetRestRequet, then RunRestRequest or RunRestRequestByResponse.
 * These map failures to XException values. On a 401 they look up the stored token through the
 * token provider, refresh it through the identity provider and retry once with a new client.
 * StreamData instead uses a raw HttpClient for an event-stream GET. PrepareUrl builds URLs for
 * both paths, and GetUserSelectByParam picks which user identifier a request addresses.
 */
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using xCommons.Attributes;
using xCommons.Extensions;
using xCommons.Providers;
using xExceptions.Constants;
using xExceptions.Models;
using xHttpService.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Extensions;
using xIdentityModels.Models;
using xIdentityService.Constants;
using xIdentityService.Interfaces;
using xIdentityService.Models;

namespace xIdentityService.Providers
{
    /// <summary>
    /// Abstract base: derived providers supply the constructor arguments and reuse its client
    /// factories, URL building and error mapping.
    /// </summary>
    public abstract class XBaseIdentityHttpProvider : IXBaseIdentityHttpProvider
    {
        /// <summary>
        /// Looks up the full stored token set by access token when a 401 triggers a refresh
        /// attempt.
        /// </summary>
        private readonly IXTokenProvider tokenProvider;
        /// <summary>
        /// Exchanges a stored token set for refreshed tokens before the single retry.
        /// </summary>
        private readonly IXIdentityProvider identityProvider;

        public string BaseUrl { get; }
        public ILogger Logger { get; }
        public string XPoweredValue { get; }
        /// <summary>
        /// Timeout in seconds; both client factories treat -1 specially, but each gives it a
        /// different meaning.
        /// </summary>
        public int DefaultClientTimeout { get; }
        public int DefaultBufferingChunckSize { get; }
        /// <summary>
        /// Used by GetUserSelectByParam to reject a null model.
        /// </summary>
        public XValidationProvider ValidationProvider { get; }

        public XBaseIdentityHttpProvider(string baseUrl, ILogger logger, string poweredValue, int defaultClientTimeout,
            IXTokenProvider tokenProvider, IXIdentityProvider identityProvider, XValidationProvider validationProvider, int defaultBufferingChunckSize = 8192)
        {
            Logger = logger;
            BaseUrl = baseUrl;
            XPoweredValue = poweredValue;
            this.tokenProvider = tokenProvider;
            ValidationProvider = validationProvider;
            this.identityProvider = identityProvider;
            DefaultClientTimeout = defaultClientTimeout;
            DefaultBufferingChunckSize = defaultBufferingChunckSize;
        }

        /// <summary>
        /// Each call builds a new handler and client, so the caller owns and disposes it; with null
        /// tokens it carries no auth headers. The certificate callback logs every validation and
        /// accepts a server certificate only when there are no SSL policy errors.
        /// </summary>
        public HttpClient GetHttpClient(XTokenResponse tokens = null)
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    Logger.LogInformation($"XSSL Handler: {Environment.NewLine}, sender: {sender}, {Environment.NewLine} cert: {cert}, {Environment.NewLine} chain: {chain}, {Environment.NewLine} sslPolicyErrors: {sslPolicyErrors}");
                    return sslPolicyErrors == SslPolicyErrors.None;
                },
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            HttpClient client = new HttpClient(handler);

            // Each header is added independently, so a token set with only a refresh token still
            // sends refresh_token without Authorization.
            if (!tokens.IsNull() && !tokens.AccessToken.IsNullOrEmpty())
            {
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {tokens.AccessToken}");
            }

            if (!tokens.IsNull() && !tokens.RefreshToken.IsNullOrEmpty())
            {
                client.DefaultRequestHeaders.Add("refresh_token", $"{tokens.RefreshToken}");
            }

            // An ExpiresAt of 0 or less is treated as unknown and not sent.
            if (!tokens.IsNull() && tokens.ExpiresAt > 0)
            {
                client.DefaultRequestHeaders.Add("expires_at", $"{tokens.ExpiresAt.AsHttpParamString()}");
            }

            // Seconds, with -1 mapped to 10000 seconds rather than to no timeout; for example 30
            // gives 30 seconds.
            client.Timeout = TimeSpan.FromSeconds(DefaultClientTimeout == -1 ? 10000 : DefaultClientTimeout);

            return client;
        }

        /// <summary>
        /// ToTokenResponse yields null when userInfo is null or has no access token, so such a
        /// client gets no auth headers at all.
        /// </summary>
        public HttpClient GetHttpClient(XUserClaimsInfoDto userInfo = null)
        {
            XTokenResponse token = this.ToTokenResponse(userInfo);

            return this.GetHttpClient(token);
        }

        /// <summary>
        /// Unlike GetHttpClient, this client is bound to BaseUrl, so requests from GetRestRequet
        /// carry only the relative path. The access token goes through RestSharp's JwtAuthenticator
        /// rather than a hand-built header.
        /// </summary>
        public RestClient GetRestClient(XTokenResponse tokens = null)
        {
            RestClient client = new RestClient(BaseUrl);

            if (!tokens.IsNull() && !tokens.AccessToken.IsNullOrEmpty())
            {
                client.Authenticator = new JwtAuthenticator(tokens.AccessToken);
            }

            if (!tokens.IsNull() && !tokens.RefreshToken.IsNullOrEmpty())
            {
                client.AddDefaultHeader("refresh_token", $"{tokens.RefreshToken}");
            }

            if (!tokens.IsNull() && tokens.ExpiresAt > 0)
            {
                client.AddDefaultHeader("expires_at", tokens.ExpiresAt.AsHttpParamString());
            }

            // RestSharp reads milliseconds; the setting is seconds, except -1.
            client.Timeout = DefaultClientTimeout == -1 ? -1 : DefaultClientTimeout * 1000;
            // Same acceptance rule as the HttpClient path: log, then accept only a certificate
            // with no policy errors.
            client.RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                Logger.LogInformation($"XSSL Handler: {Environment.NewLine}, sender: {sender}, {Environment.NewLine} cert: {cert}, {Environment.NewLine} chain: {chain}, {Environment.NewLine} sslPolicyErrors: {sslPolicyErrors}");
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            return client;
        }

        /// <summary>
        /// Same null rules as the HttpClient overload: missing user info or access token gives a
        /// client with no token headers.
        /// </summary>
        public RestClient GetRestClient(XUserClaimsInfoDto userInfo = null)
        {
            XTokenResponse token = this.ToTokenResponse(userInfo);

            return this.GetRestClient(token);
        }

        /// <summary>
        /// The URL stays relative (attachBaseUrl false) because the RestClient already holds
        /// BaseUrl. Caller headers are added after the powered header.
        /// </summary>
        public RestRequest GetRestRequet(Enum endpoint,
            bool addXPoweredValue = true,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null,
            IDictionary<string, string> queryStrings = null)
        {
            var url = PrepareUrl(endpoint, false, @params, queryStrings);

            var request = new RestRequest(url);

            if (addXPoweredValue)
            {
                request.AddHeader(RequireXPoweredAttribute.HEADER_NAME, XPoweredValue);
            }
            if (!headers.IsNull() && headers.Count > 0)
            {
                foreach (var kvp in headers)
                {
                    request.AddHeader(kvp.Key, kvp.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// Runs the synchronous RestSharp call on a thread-pool task; the cancellation token only
        /// decides whether that task starts, not whether an in-flight call stops. On success the
        /// body is deserialised to T. On failure the checks run in a fixed order: timeout, token
        /// refresh, X error body, 401, 404, then a generic ActionFailed.
        /// </summary>
        public async Task<T> RunRestRequest<T>(RestClient client,
            RestRequest request,
            XHttpMethod method,
            bool supportRefreshingTokens = true,
            CancellationToken cancellationToken = default)
        {
            var response = await Task.Run(async () =>
            {
                var resp = default(IRestResponse);

                switch (method)
                {
                    case XHttpMethod.Get:

                        resp = client.Get(request);

                        break;
                    case XHttpMethod.Post:

                        resp = client.Post(request);

                        break;
                    case XHttpMethod.Put:

                        resp = client.Put(request);

                        break;
                    case XHttpMethod.Delete:

                        resp = client.Delete(request);

                        break;
                }

                // IsSuccessful is false both for transport errors and for non-2xx status codes, so
                // every failure enters this block.
                if (!resp.IsSuccessful)
                {
                    #region Logging

                    Logger.LogError("Error: " + resp.ErrorMessage);
                    Logger.LogError("Exception: " + resp.ErrorException.ToJSON());

                    #endregion Logging

                    #region Handling HTTP Timeouts

                    // Timeouts are recognised by the error message containing "timed out", not by
                    // a status code.
                    if (!resp.ErrorMessage.IsNullOrEmpty() && resp.ErrorMessage.Contains("timed out"))
                    {
                        ExceptionExtensions.Throw(XException.Timeout);
                    }

                    #endregion Handling HTTP Timeouts

                    #region Refreshing Expired Tokens heure

                    // isRefreshed is true when the request already carries the XIsRefreshed marker
                    // with value true, so a request that was already retried once does not refresh
                    // again.
                    if (supportRefreshingTokens && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool isRefreshed = request.Parameters.Any(rp => rp.Name == XParam.XIsRefreshed.GetStringValue() && rp.Value.ToString().ToNormalString() == true.ToJSON());

                        Logger.LogInformation($"isRefreshed: {isRefreshed}");

                        XTokenResponse tokens = null;
                        // The access token is recovered from a request parameter named
                        // Authorization, matched after ToNormalString on both names. Its "Bearer "
                        // prefix is stripped before the token store lookup.
                        string accessToken = request.Parameters.FirstOrDefault(rp => rp.Name.ToNormalString() == "Authorization".ToNormalString())?.Value?.ToString();

                        if (!accessToken.IsNullOrEmpty())
                        {
                            accessToken = accessToken.Replace("Bearer ", "");

                            if (!accessToken.IsNullOrEmpty())
                            {
                                tokens = await tokenProvider.RetrieveToken(accessToken);
                            }
                        }

                        // A refresh happens only when the token store knows this access token and
                        // IsRefreshable reports true; otherwise control falls through to the error
                        // checks below.
                        if (!isRefreshed && !accessToken.IsNullOrEmpty() && !tokens.IsNull() && tokens.IsRefreshable())
                        {
                            // The same request object is reused for the retry, so setting this
                            // marker first is what stops a second 401 from refreshing again.
                            request.AddHeader(XParam.XIsRefreshed.GetStringValue(), true.ToJSON());

                            XTokenResponse refreshedTokens = await identityProvider.RefreshTokens(tokens);
                            // A client from GetRestClient starts with the default timeout, so the
                            // current client's timeout is copied across to keep any caller
                            // override.
                            var timeout = client.Timeout;

                            client = GetRestClient(refreshedTokens);

                            client.Timeout = timeout;

                            // The retry's result becomes this call's result; it runs with refresh
                            // support on and the default cancellation token.
                            return await RunRestRequest<T>(client, request, method);
                        }
                    }
                    #endregion Refreshing Expired Tokens heure

                    #region Check X Exception(s)

                    // A body that parses as an X error is rethrown as its own exception, and this
                    // takes precedence over the status-code mapping below.
                    var xerror = resp.Content.ToXError();

                    if (!xerror.IsNull())
                    {
                        throw xerror.ToException();
                    }

                    #endregion Check X Exception(s)

                    #region Check 401 and 404 responses

                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ExceptionExtensions.Throw(XException.NotAuthorized);
                    }
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        ExceptionExtensions.Throw(XException.NotFound);
                    }

                    #endregion Check 401 and 404 responses

                    // Any other failure, including other status codes, becomes ActionFailed.
                    ExceptionExtensions.Throw(XException.ActionFailed);
                }

                // Reached only on success; how an empty or non-JSON body turns into T is left to
                // FromJSON.
                var model = resp.Content.FromJSON<T>();

                return model;
            }, cancellationToken);

            return response;
        }

        /// <summary>
        /// GET for server-sent events. Completion at ResponseHeadersRead lets the body be read as
        /// data arrives. The URL includes BaseUrl because a raw HttpClient here has no base
        /// address.
        /// </summary>
        public async Task<Stream> StreamData(Enum endpoint,
            int bufferLength = 8194,
            bool addXPoweredValue = true,
            XTokenResponse tokens = null,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null,
            IDictionary<string, string> queryStrings = null,
            CancellationToken cancellationToken = default)
        {
            var url = PrepareUrl(endpoint, true, @params, queryStrings);

            var client = GetHttpClient(tokens);

            if (addXPoweredValue)
            {
                client.DefaultRequestHeaders.Add(RequireXPoweredAttribute.HEADER_NAME, XPoweredValue);
            }

            // Clearing first makes text/event-stream the only accepted media type.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

            var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // A non-2xx status throws HttpRequestException before any stream is returned, and
            // releases the response and the client first.
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                client.Dispose();
            }
            response.EnsureSuccessStatusCode();
            // On success the response and client are not disposed here; the returned stream stays
            // tied to them.
            var stream = await response.Content.ReadAsStreamAsync();

            return stream;
        }

        /// <summary>
        /// Same flow and failure mapping as RunRestRequest, but the result also carries the raw
        /// IRestResponse, so callers can read the status code and headers alongside the model.
        /// </summary>
        public async Task<XBaseRestResponse<T>> RunRestRequestByResponse<T>(RestClient client,
            RestRequest request,
            XHttpMethod method,
            bool supportRefreshingTokens = true,
            CancellationToken cancellationToken = default)
        {
            var response = await Task.Run(async () =>
            {
                var resp = default(IRestResponse);

                switch (method)
                {
                    case XHttpMethod.Get:

                        resp = client.Get(request);

                        break;
                    case XHttpMethod.Post:

                        resp = client.Post(request);

                        break;
                    case XHttpMethod.Put:

                        resp = client.Put(request);

                        break;
                    case XHttpMethod.Delete:

                        resp = client.Delete(request);

                        break;
                }

                if (!resp.IsSuccessful)
                {
                    #region Logging

                    Logger.LogError("Error: " + resp.ErrorMessage);
                    Logger.LogError("Exception: " + resp.ErrorException.ToJSON());

                    #endregion Logging

                    #region Handling HTTP Timeouts

                    if (!resp.ErrorMessage.IsNullOrEmpty() && resp.ErrorMessage.Contains("timed out"))
                    {
                        ExceptionExtensions.Throw(XException.Timeout);
                    }

                    #endregion Handling HTTP Timeouts

                    #region Refreshing Expired Tokens heure

                    if (supportRefreshingTokens && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool isRefreshed = request.Parameters.Any(rp => rp.Name == XParam.XIsRefreshed.GetStringValue() && rp.Value.ToString().ToNormalString() == true.ToJSON());

                        Logger.LogInformation($"isRefreshed: {isRefreshed}");

                        XTokenResponse tokens = null;
                        string accessToken = request.Parameters.FirstOrDefault(rp => rp.Name.ToNormalString() == "Authorization".ToNormalString())?.Value?.ToString();

                        if (!accessToken.IsNullOrEmpty())
                        {
                            accessToken = accessToken.Replace("Bearer ", "");

                            if (!accessToken.IsNullOrEmpty())
                            {
                                tokens = await tokenProvider.RetrieveToken(accessToken);
                            }
                        }

                        if (!isRefreshed && !accessToken.IsNullOrEmpty() && !tokens.IsNull() && tokens.IsRefreshable())
                        {
                            // The marker is set on the reused request before the retry, so the
                            // nested call sees isRefreshed as true if it gets another 401.
                            request.AddHeader(XParam.XIsRefreshed.GetStringValue(), true.ToJSON());

                            XTokenResponse refreshedTokens = await identityProvider.RefreshTokens(tokens);
                            var timeout = client.Timeout;

                            client = GetRestClient(refreshedTokens);

                            client.Timeout = timeout;

                            return await RunRestRequestByResponse<T>(client, request, method);
                        }
                    }
                    #endregion Refreshing Expired Tokens heure

                    #region Check X Exception(s)

                    var xerror = resp.Content.ToXError();

                    if (!xerror.IsNull())
                    {
                        throw xerror.ToException();
                    }

                    #endregion Check X Exception(s)

                    #region Check 401 and 404 responses

                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ExceptionExtensions.Throw(XException.NotAuthorized);
                    }
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        ExceptionExtensions.Throw(XException.NotFound);
                    }

                    #endregion Check 401 and 404 responses

                    ExceptionExtensions.Throw(XException.ActionFailed);
                }

                var model = resp.Content.FromJSON<T>();
                // Pairs the raw response with the deserialised model.
                var result = new XBaseRestResponse<T> { Response = resp, Model = model };

                return result;
            }, cancellationToken);

            return response;
        }

        /// <summary>
        /// Picks one identifier for the user in the priority order UserId, UserName, Email,
        /// MobileNumber, skipping any kind listed in excludes. For example, with UserId empty and
        /// both UserName "bob" and Email set, the result is "bob"; if excludes holds Username, the
        /// result is the email instead.
        /// </summary>
        public string GetUserSelectByParam(XActionRequest model, bool forceNotNull = true, ICollection<XUserSelectBy> excludes = null)
        {
            ValidationProvider.NotNull(model);

            string selectedUserKey = model.UserId;
            string selectedUserName = model.UserName;
            string selectedEmail = model.Email;
            string selectedMobileNumber = model.MobileNumber;

            if (excludes != null)
            {
                if (excludes.Contains(XUserSelectBy.ID))
                {
                    selectedUserKey = null;
                }
                if (excludes.Contains(XUserSelectBy.Email))
                {
                    selectedEmail = null;
                }
                if (excludes.Contains(XUserSelectBy.MobileNumber))
                {
                    selectedMobileNumber = null;
                }
                if (excludes.Contains(XUserSelectBy.Username))
                {
                    selectedUserName = null;
                }
            }

            // Nested conditional: the first non-empty value wins, and the result is null when all
            // four are empty or excluded.
            string selectedBy = selectedUserKey.IsNullOrEmpty() ? selectedUserName.IsNullOrEmpty() ? selectedEmail.IsNullOrEmpty() ? selectedMobileNumber.IsNullOrEmpty() ? null : selectedMobileNumber : selectedEmail : selectedUserName : selectedUserKey;

            // With forceNotNull false, a null result is returned instead of InvalidArgs.
            if (forceNotNull && selectedBy.IsNullOrEmpty())
            {
                ExceptionExtensions.Throw(XException.InvalidArgs);
            }

            return selectedBy;
        }

        /// <summary>
        /// Resolves the endpoint enum to its string value, then defers to the string overload.
        /// </summary>
        public string PrepareUrl(Enum endpoint,
            bool attachBaseUrl = false,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> queryStrings = null)
        {
            var url = endpoint.GetStringValue();

            url = PrepareUrl(url, attachBaseUrl, @params, queryStrings);

            return url;
        }

        /// <summary>
        /// Example: BaseUrl "api/v1", url "users/{id}", attachBaseUrl true, params {"{id}": "42"}
        /// and queryStrings {"a": "1", "b": "2"} give "api/v1/users/42?a=1&amp;b=2".
        /// </summary>
        public string PrepareUrl(string url,
            bool attachBaseUrl = false,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> queryStrings = null)
        {
            if (attachBaseUrl)
            {
                var baseUrl = BaseUrl;

                // Adds a slash only when it is missing, so "api/v1" and "api/v1/" both give a
                // single separator before a url without a leading slash.
                if (!baseUrl.EndsWith("/"))
                {
                    baseUrl += "/";
                }

                url = baseUrl + url;
            }

            if (!@params.IsNull() && @params.Count > 0)
            {
                foreach (var kvp in @params)
                {
                    // Plain string replacement of each key anywhere in the URL, including the base
                    // part; values are URL-encoded, keys are not.
                    url = url.Replace(kvp.Key, kvp.Value.ToUrlEncoded());
                }
            }

            if (!queryStrings.IsNull() && queryStrings.Count > 0)
            {
                url += "?";

                foreach (var kvp in queryStrings)
                {
                    // Query keys are appended as given and only values are encoded. Each pair ends
                    // with "&", and the trailing one is trimmed below.
                    url += kvp.Key + "=" + kvp.Value.ToUrlEncoded() + "&";
                }
                if (url.EndsWith("&"))
                {
                    url = url.Substring(0, url.Length - 1);
                }
            }

            return url;
        }

        /// <summary>
        /// Converts user claims into a token set, turning null tokens into empty strings. It
        /// returns null when userInfo is null or its access token is empty, so a refresh token
        /// alone never yields a token set.
        /// </summary>
        public XTokenResponse ToTokenResponse(XUserClaimsInfoDto userInfo = null)
        {
            XTokenResponse tokens = null;

            if (!userInfo.IsNull())
            {
                tokens = new XTokenResponse { AccessToken = userInfo.AccessToken.IsNullOrEmpty() ? "" : userInfo.AccessToken, RefreshToken = userInfo.RefreshToken.IsNullOrEmpty() ? "" : userInfo.RefreshToken, ExpiresAt = userInfo.ExpiresAt };

                // Checked on the original userInfo, because tokens.AccessToken has already been
                // replaced with "".
                if (userInfo.AccessToken.IsNullOrEmpty())
                {
                    tokens = null;
                }
            }

            return tokens;
        }
    }
}
