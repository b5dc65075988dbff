/*
 * Builds HTTP clients and requests from XHttpServiceConfiguration and runs requests, turning
 * failed responses into exceptions. A caller gets a RestClient from GetRestClient and a
 * RestRequest from GetRestRequet. It then hands both, with the HTTP method, to RunRestRequest,
 * which returns the JSON body read as T. GetHttpClient gives a plain HttpClient with the same
 * timeout and certificate settings. The shared configuration supplies DefaultClientTimeout in
 * seconds and the DisableSSLCheck flag.
 */
namespace xHttpService.Providers
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using xExceptions.Constants;

    using xModels.Base;

    using xCommons.Extensions;

    using xHttpService.Configurations;
    using xHttpService.Constants;
    using xHttpService.Interfaces;

    using xIdentityModels.Models;

    using RestSharp;

    using System.Net;
    using System.Net.Http;
    using RestSharp.Authenticators;
    using System.Net.Security;

    #endregion

    public class XHttpProvider : XBaseClass, IXHttpProvider
    {
        /// <summary>
        /// Read by both client factories and set only in the constructor.
        /// </summary>
        readonly XHttpServiceConfiguration configuration;

        public XHttpProvider(
            ILoggerFactory loggerFactory,
            XHttpServiceConfiguration configuration
        ) : base(loggerFactory)
        {

            this.configuration = configuration;

        }

        public HttpClient GetHttpClient()
        {
            // When DisableSSLCheck is set, this instance is replaced by one built on a custom
            // handler. The timeout is therefore applied afterwards, to whichever client is kept.
            var result = new HttpClient();

            if (configuration.DisableSSLCheck)
            {
                var handler = new HttpClientHandler();
                // The callback returns true for every certificate, so any server certificate is
                // accepted.
                handler.ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
                result = new HttpClient(handler);
            }

            // HttpClient takes a TimeSpan, so the seconds setting is used as is; a setting of 30
            // gives a 30-second timeout.
            result.Timeout = TimeSpan.FromSeconds(configuration.DefaultClientTimeout);

            return result;
        }

        public RestClient GetRestClient(
            string baseUrl = null,
            string poweredByValue = null,
            XTokenResponse tokens = null
        )
        {

            var result = new RestClient(baseUrl);

            if (!poweredByValue.IsNullOrEmpty())
            {
                result.AddDefaultHeader("X-PoweredBy", poweredByValue);
            }

            // Each token part is added on its own. A non-empty access token goes through
            // RestSharp's JwtAuthenticator as a Bearer Authorization header. The refresh token and
            // a positive ExpiresAt are sent as default headers on every request from this client.
            if (!tokens.IsNull() && !tokens.AccessToken.IsNullOrEmpty())
            {
                result.Authenticator = new JwtAuthenticator(tokens.AccessToken);
            }

            if (!tokens.IsNull() && !tokens.RefreshToken.IsNullOrEmpty())
            {
                result.AddDefaultHeader("refresh_token", tokens.RefreshToken);
            }

            if (!tokens.IsNull() && tokens.ExpiresAt > 0)
            {
                result.AddDefaultHeader("expires_at", tokens.ExpiresAt.AsHttpParamString());
            }

            // RestSharp reads milliseconds; the setting is seconds.
            result.Timeout = configuration.DefaultClientTimeout * 1000;

            // As in GetHttpClient, when DisableSSLCheck is set, certificate validation accepts
            // every certificate for all requests made through this client.
            if(configuration.DisableSSLCheck)
            {
                result.RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => true;
            }

            return result;

        }

        /// <summary>
        /// Builds the URL by hand: placeholders in endpoint are replaced first, then the query
        /// string is appended. The result goes to RestSharp with JSON format.
        /// </summary>
        public RestRequest GetRestRequet(
            string endpoint,
            IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null,
            IDictionary<string, string> queryStrings = null
        )
        {

            var request_url = endpoint.ToString();

            if (!@params.IsNull() && @params.Count > 0)
            {
                foreach (var sub in @params)
                {
                    // Each key is replaced wherever it appears, using the URL-encoded value. For
                    // endpoint users/{id} and params {id}→42, the URL becomes users/42. Keys are
                    // matched literally, so they must include any braces the endpoint uses.
                    request_url = request_url.Replace(sub.Key, sub.Value.ToUrlEncoded());
                }
            }

            if (!queryStrings.IsNull() && queryStrings.Count > 0)
            {
                request_url += "?";

                foreach (var query in queryStrings)
                {
                    // Only values are encoded; keys are written as given. Every pair ends in &,
                    // and the last one is trimmed below, so a=1 and b=2 yield ?a=1&b=2.
                    request_url += $"{query.Key}={query.Value.ToUrlEncoded()}&";
                }

                if (request_url.EndsWith("&"))
                {
                    request_url = request_url.Substring(0, request_url.Length - 1);
                }
            }


            var request = new RestRequest(request_url, RestSharp.DataFormat.Json);

            if (!headers.IsNull() && headers.Count > 0)
            {
                foreach (var _header in headers)
                {
                    // Headers are added after the URL is fixed, so the substitutions above never
                    // touch them.
                    request.AddHeader(_header.Key, _header.Value);
                }
            }

            return request;

        }


        /// <summary>
        /// The synchronous RestSharp call runs inside Task.Run so the caller can await it.
        /// </summary>
        public async Task<T> RunRestRequest<T>(RestClient client, RestRequest request, XHttpMethod method)
        {


            var response = await Task.Run(() =>
            {

                IRestResponse result = null;

                switch (method)
                {

                    case XHttpMethod.Get:
                        result = client.Get(request);
                        break;

                    case XHttpMethod.Put:
                        result = client.Put(request);
                        break;

                    case XHttpMethod.Post:
                        result = client.Post(request);
                        break;

                    case XHttpMethod.Delete:
                        result = client.Delete(request);
                        break;

                }

                // Failures are checked in a fixed order. A 401 goes to NotAuthorized, a 404 to
                // NotFound, and an error message containing "timed out" to Timeout. Any other
                // error message becomes a plain Exception with that text, and anything left goes
                // to Unknown. Status codes are checked first, so a 404 that also carries an error
                // message still goes to NotFound.
                if (!result.IsSuccessful)
                {

                    if (result.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        XException.NotAuthorized.Throw(null);
                    }

                    if (result.StatusCode == HttpStatusCode.NotFound)
                    {
                        XException.NotFound.Throw(null);
                    }

                    if (!result.ErrorMessage.IsNullOrEmpty() && result.ErrorMessage.Contains("timed out"))
                    {
                        XException.Timeout.Throw(null);
                    }

                    if (!result.ErrorMessage.IsNullOrEmpty())
                    {
                        throw new Exception(result.ErrorMessage);
                    }

                    XException.Unknown.Throw(null);
                }

                // Only a successful response reaches this point, and its body is read as JSON into
                // T.
                var _data = result.Content.FromJSON<T>();

                return _data;

            });

            return response;
        }
    }
}
