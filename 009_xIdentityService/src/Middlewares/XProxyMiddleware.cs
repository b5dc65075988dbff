/*
 * Acts as a routing proxy: a request whose path starts with a configured route prefix is checked
 * against that route's rules, then sent to the absolute URL encoded in the rest of the path, and
 * the upstream reply is copied back. A request matching no route, or leaving no target URL, goes
 * on to the next middleware. For a route that does match, InvokeAsync runs authorization, then
 * GetUri, then GetRequestMessage with FillRequest and GetMethod, and then sends the request.
 * HandleResponseHeaders and ProcessResponseContent copy the reply back. The shared HttpClient and
 * the configuration are set once in the constructor and read by every request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using xCommons.Attributes;
using xCommons.Extensions;
using xExceptions.Constants;
using xIdentityService.Configuration;
using xIdentityService.Constants;
using xModels.Base;

namespace xIdentityService.Middlewares
{ 
    /// <summary>
    /// X Proxy Middleware route Requests base on its descriptor
    /// </summary>
    public class XProxyMiddleware : XBaseClass
    {
        /// <summary>
        /// Expose Global Http Client
        /// </summary>
        private readonly HttpClient HTTP_CLIENT; 

        /// <summary>
        /// Expose next middleware
        /// </summary>
        private readonly RequestDelegate NEXT_MIDDLEWARE; 

        /// <summary>
        /// Expose Proxy Configuration
        /// </summary>
        private readonly XProxyConfiguration CONFIGURATION;

        /// <summary>
        /// Construct X Proxy Middleware
        /// </summary>
        /// <param name="loggerFactory"></param>
        /// <param name="nextMiddleware"></param>
        /// <param name="configuration"></param>
        /// <param name="httpClientFactory"></param>
        public XProxyMiddleware
        (ILoggerFactory loggerFactory, 
            RequestDelegate nextMiddleware,
             XProxyConfiguration configuration,
            IHttpClientFactory httpClientFactory) : base(loggerFactory)
        {
            // The fields are assigned before LogXProxyServerConfig runs, since that method reads
            // CONFIGURATION and throws when it is null, which stops the middleware from being
            // built.
            CONFIGURATION = configuration; 
            NEXT_MIDDLEWARE = nextMiddleware;
            // The client is created once by name from the factory, so any handler settings
            // registered under that name apply to every proxied call.
            HTTP_CLIENT = httpClientFactory.CreateClient(XProxyConstants.XPROXY_HTTP_CLIENT);
            LogXProxyServerConfig();                     
        }

        /// <summary>
        /// invoke X Proxy Middleware
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task InvokeAsync(HttpContext context)
        {
            // Route matching is by path prefix only; the first matching descriptor decides both
            // the authorization rules and the target URL.
            XProxyRouteDescriptor routeDescriptor = this.GetRouteDescriptor(context.Request);
            if (!routeDescriptor.IsNull())
            {
                #region Authorization

                // Every rejection inside this block is raised as an exception and caught below, so
                // any failure here, including an unexpected one, ends as 401.
                try
                {
                    if (routeDescriptor.EnableXPoweredByAthorization)
                    {
                        // The header names and values are compared after ToNormalString on both
                        // sides. Only a header whose value matches the configured XPoweredValue
                        // lets the request pass.
                        bool isPoweredByPass = context.Request.Headers
                                                    .Any(h => h.Key.ToNormalString() == RequireXPoweredAttribute.HEADER_NAME.ToNormalString()
                                                                    && h.Value.ToString().ToNormalString()
                                                                    == this.CONFIGURATION.XPoweredValue.ToNormalString());
                        if (!isPoweredByPass)
                            this.ThrowNotAuthorizedException();
                    }


                    if (routeDescriptor.EnableAuthorization)
                    {
                        string userName = context.User.Identity.Name;
                        bool isUserAuthenticated = !userName.IsNull()
                                                    && context.User.Identity.IsAuthenticated;
                        // An unauthenticated user is rejected at once only when the route lists no
                        // scopes. With scopes listed, the scope test below decides instead.
                        if (!isUserAuthenticated && !routeDescriptor.AllowedScopes.HasChild())
                            ThrowNotAuthorizedException();
                        if (routeDescriptor.AllowedScopes.HasChild())
                        {
                            IEnumerable<string> scopeClaims = context.User.Claims
                                                                        .Where(c => c.Type == "scope")
                                                                        .Select(c => c.Value);
                            // The check passes when at least one "scope" claim equals any allowed
                            // scope. For example, claims {read} against allowed {read, write}
                            // pass, while no scope claims at all fail.
                            bool isScopePassed = scopeClaims.HasChild() &&
                                                        scopeClaims.Any(c =>
                                                                            routeDescriptor.AllowedScopes.Any(allowedScope =>
                                                                                    allowedScope.ToNormalString() == c.ToNormalString()                                                        
                                                                            )
                                                                         );
                            if (!isScopePassed)
                                ThrowNotAuthorizedException();
                        }
                        // Roles are checked only for an authenticated user, and at least one
                        // "role" claim must match an allowed role.
                        if (isUserAuthenticated && routeDescriptor.AllowedRoles.HasChild())
                        {
                            IEnumerable<string> roleClaims = context.User.Claims
                                                             .Where(c => c.Type == "role")
                                                             .Select(c => c.Value);
                            bool isRolePassed = roleClaims.Any(roleClaim => routeDescriptor.AllowedRoles.Any(role => role.ToNormalString() == roleClaim.ToNormalString()));
                            if (!isRolePassed)
                                ThrowNotAuthorizedException();
                        }
                    } 
                }
                catch 
                {                   
                    // Returning here without calling the next middleware leaves the response as a
                    // bare 401 with no body.
                    context.Response.StatusCode = 401;
                    return;
                }              
                #endregion

                // GetUri looks up the route descriptor again from the same path; a null result
                // sends the request on to the next middleware.
                Uri requestUri = this.GetUri(context.Request);
                if (!requestUri.IsNull())
                {
                    var request = this.GetRequestMessage(context, requestUri);
                    this.SendLog("Send Request to Recieve Response ...");
                    try
                    {
                        // Call Action
                        HttpResponseMessage response =
                            await HTTP_CLIENT.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                        context.Response.StatusCode = (int)response.StatusCode;
                        this.HandleResponseHeaders(context, response);
                        await this.ProcessResponseContent(context, response);
                    }
                    catch (Exception exc)
                    {
                        this.LogMessage($"Exception: {exc.Message}", LogLevel.Error);
                        // Any failure while sending or copying the reply is reported as 400, and
                        // the exception message is logged even when EnableLogging is off.
                        context.Response.StatusCode = 400;
                        return;
                    }
                    // A proxied request never reaches the next middleware.
                    return;
                }              
            }
            await this.NEXT_MIDDLEWARE.Invoke(context);  
        }

        /// <summary>
        /// Throw Exception Indecating that the user is not Authorized to access current route
        /// </summary>
        private void ThrowNotAuthorizedException() =>
            throw XException.NotAuthorized.ToException();

        /// <summary>
        /// Log Simple Message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="logLevel"></param>
        private void SendLog(string message, LogLevel logLevel = LogLevel.Information)
        {
            // Only messages sent through this method respect EnableLogging; direct LogMessage
            // calls always log.
            if (!this.CONFIGURATION.EnableLogging)
                return;
            this.LogMessage(message, logLevel);
        }

        /// <summary>
        /// Log X Proxy Server Configuration
        /// </summary>
        private void LogXProxyServerConfig()
        {
            if (this.CONFIGURATION.IsNull())
                throw XException.InvalidConfiguration.ToException();
            this.ConsoleMessage("===============================");
            this.ConsoleMessage("= Proxy Server Configurations: ");
            this.ConsoleMessage("===============================");
            this.ConsoleMessage("Host: " + this.CONFIGURATION.Host);
            this.ConsoleMessage("XPoweredValue: " + this.CONFIGURATION.XPoweredValue);
            this.ConsoleMessage($"EnableLogging: {this.CONFIGURATION.EnableLogging}");
            this.ConsoleMessage($"DisableSSLCheck: {this.CONFIGURATION.DisableSSLCheck}");
            this.ConsoleMessage($"AllowAutoRedirect: {this.CONFIGURATION.AllowAutoRedirect}"); 
            this.ConsoleMessage(" ");
            this.ConsoleMessage("Routes: ");
            this.ConsoleMessage(" ");
            // Runs once when the middleware is built and prints each route's authorization
            // settings to the console.
            this.CONFIGURATION.Routes.ToList().ForEach(routeDescriptor =>
            {
                this.ConsoleMessage("===============================");
                this.ConsoleMessage("= Rote => " + routeDescriptor.Route);
                this.ConsoleMessage("===============================");
                this.ConsoleMessage("AllowedRoles: " + routeDescriptor.AllowedRoles.ToJSON());
                this.ConsoleMessage("AllowedScopes: " + routeDescriptor.AllowedScopes.ToJSON());
                this.ConsoleMessage($"EnableAuthorization: {routeDescriptor.EnableAuthorization}");
                this.ConsoleMessage($"EnableXPoweredByAthorization: {routeDescriptor.EnableXPoweredByAthorization}");
                this.ConsoleMessage(" ");
            });
            this.ConsoleMessage("===============================");
        }
 
        /// <summary>
        /// Retrieve URI from the current request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Uri GetUri(HttpRequest request)
        {
            Uri uri = null;
            string uriString = "";
            this.SendLog($"Receive Request: {request.Path} ...");
            XProxyRouteDescriptor routeDescriptor = this.GetRouteDescriptor(request);
            // The prefix test here uses the raw route, while GetRouteDescriptor used
            // ToNormalString. The cut below removes exactly Route.Length characters from the path.
            if (!routeDescriptor.IsNull() && request.Path.StartsWithSegments(routeDescriptor.Route))
            {
                // With route "/proxy" and path "/proxy/https:/host/a", the cut leaves
                // "/https:/host/a", and the leading slash is then dropped.
                uriString = request.Path.ToString().Substring(routeDescriptor.Route.Length);
                if (uriString.StartsWith("/"))
                    uriString = uriString.Substring(1);
                // The remainder is URL-decoded, so a target encoded as one segment by XProxyHelper
                // becomes a plain absolute URL again.
                uriString = System.Web.HttpUtility.UrlDecode(uriString);
                int colonIndex = uriString.IndexOf(":");
                if (colonIndex > -1)
                {
                    // When the colon is not followed by "//", the scheme separator is rebuilt. For
                    // example, "https:/host/a" has colon index 5 and pattern "/h", so it becomes
                    // "https" + "://" + "host/a".
                    var pattern = uriString.Substring(colonIndex + 1, 2); 
                    if (pattern != "//")
                    { 
                        var preColonText = uriString.Substring(0, colonIndex);
                        var backColonText = uriString.Substring(colonIndex + 2, uriString.Length - colonIndex - 2);
                        uriString = preColonText + "://" + backColonText;
                    }
                }                
            }
            // An empty remainder, as for a path equal to the route itself, yields a null URI.
            if (!uriString.IsNullOrEmpty())
            {
                uri = new Uri(uriString);
                this.SendLog("Process Request: " + uriString + " ...");
            }
            return uri;
        }

        /// <summary>
        /// Process a http request message out off a http context
        /// </summary>
        /// <param name="context"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        private HttpRequestMessage GetRequestMessage(HttpContext context, Uri uri)
        {
            var requestMessage = new HttpRequestMessage();
            // The body and headers are filled first; the URI, Host header and method are set
            // afterwards.
            this.FillRequest(context, requestMessage);
            // Process Queries
            this.SendLog("Start Processing Queries: ");
            foreach (var query in context.Request.Query)
            {
                var queryKey = query.Key;
                // Request.Query holds decoded values already; AddQueryString encodes them again.
                var queryValue = (string)query.Value;
                uri = new Uri(QueryHelpers.AddQueryString(uri.OriginalString,
                    new Dictionary<string, string> { { queryKey, queryValue } }));
                this.SendLog("Query : " + queryKey + ":" + queryValue + " was Processed ...");
            }
            requestMessage.RequestUri = uri;
            // The outgoing Host header is the target's host name without its port.
            requestMessage.Headers.Host = uri.Host;
            requestMessage.Method = GetMethod(context.Request.Method);
            return requestMessage;
        }

        /// <summary>
        /// Fill Http Request Message out off a given http context
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        private void FillRequest(HttpContext context, HttpRequestMessage message)
        {
            var methodString = context.Request.Method;

            // GET, HEAD, TRACE and DELETE go out without a body. Every other method streams the
            // incoming body through without buffering it.
            if (!(HttpMethods.IsGet(methodString) ||
                HttpMethods.IsHead(methodString) ||
                HttpMethods.IsTrace(methodString) ||
                HttpMethods.IsDelete(methodString)))
            {
                var streamContent = new StreamContent(context.Request.Body);
                message.Content = streamContent;
            }

            //Process Headers
            IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> requestHeaders =
                context.Request.Headers.Where(hr => hr.Key != XProxyConstants.XPROXY_ACCEPTED_HEADERS &&
                                        !hr.Key.Contains(XProxyConstants.XPROXY_FORWARD_HEADER));
            IEnumerable<string> acceptedHeaders = null;
            KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> acceptedHeadersHeader =
                                                    context.Request.Headers
                                                                    .Where(hr => hr.Key == XProxyConstants.XPROXY_ACCEPTED_HEADERS)
                                                                    .FirstOrDefault();
            if (!acceptedHeadersHeader.IsNull())
            {
                // When a list is given, only headers whose names appear in it are copied. Contains
                // is an exact, case-sensitive string match here.
                acceptedHeaders = acceptedHeadersHeader.Value.ToString().ParseListString<string>(null);
                if (requestHeaders.HasChild() && acceptedHeaders.HasChild())
                {
                    requestHeaders = requestHeaders.Where(rhr => acceptedHeaders.Contains(rhr.Key));
                }
            }
            foreach (var header in requestHeaders)
            {
                this.SendLog(string.Format("Adding Header: {0} ...", header.Key));

                // Content headers (Content-Type, Content-Length) belong on the content, not the request.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToString()))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToString());
            }

            // Process Forward Header
            IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> forwardHeaders =
                 context.Request.Headers.Where(hr =>hr.Key.Contains(XProxyConstants.XPROXY_FORWARD_HEADER));
            // A header whose name contains the forward marker is sent with the marker removed from
            // its name. These are added after the normal headers, so a header of the same name
            // receives both values.
            foreach (var header in forwardHeaders)
            { 
                var forwardedHeader = header.Key.Replace(XProxyConstants.XPROXY_FORWARD_HEADER, string.Empty);
                this.SendLog("Forwarding Header: " + header.Key + " to " + forwardedHeader + " ...");
                message.Headers.Add(forwardedHeader, header.Value.ToString());
            } 
        }

        /// <summary>
        /// Create HTTP Method
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static HttpMethod GetMethod(string method)
        {
            // The standard methods map to the shared HttpMethod instances. Any other verb, such as
            // PATCH, becomes a new HttpMethod with the same text.
            if (HttpMethods.IsDelete(method)) return HttpMethod.Delete;

            if (HttpMethods.IsGet(method)) return HttpMethod.Get;

            if (HttpMethods.IsHead(method)) return HttpMethod.Head;

            if (HttpMethods.IsOptions(method)) return HttpMethod.Options;

            if (HttpMethods.IsPost(method)) return HttpMethod.Post;

            if (HttpMethods.IsPut(method)) return HttpMethod.Put;

            if (HttpMethods.IsTrace(method)) return HttpMethod.Trace;

            return new HttpMethod(method);
        }

        /// <summary>
        /// Handle Response Headers
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        private void HandleResponseHeaders(HttpContext context, HttpResponseMessage message)
        { 
            // Content headers are copied after the message headers, so for the same key the
            // content value wins.
            foreach (var header in message.Headers)
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }
            foreach (var header in message.Content.Headers)
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }

            // The body is written from a fully read buffer, so the upstream framing header is
            // dropped and the server frames the reply itself.
            context.Response.Headers.Remove("transfer-encoding"); 
        }

        /// <summary>
        /// To Process Response Response
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private async Task ProcessResponseContent(HttpContext context, HttpResponseMessage message)
        {
            // The whole upstream body is held in memory before anything is written to the client.
            byte[] contentBytes = await message.Content.ReadAsByteArrayAsync();
            if (this.IsContentOfType(message, XResponseContentTypes.HTML)
                || this.IsContentOfType(message, XResponseContentTypes.JSON)
                || this.IsContentOfType(message, XResponseContentTypes.JavaScript))
            {
                // Text goes out as the upstream bytes too, in the charset and length its copied headers name.
                await context.Response.Body.WriteAsync(contentBytes, 0, contentBytes.Length);
            }
            else
            {
                // Non-text content is also written back byte for byte, without conversion.
                await context.Response.Body.WriteAsync(contentBytes, 0, contentBytes.Length);
            }
            this.SendLog("Response Content Processed ...");
        }

        /// <summary>
        /// Determine whether the response content type is of the specified type
        /// </summary>
        /// <param name="response"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool IsContentOfType(HttpResponseMessage response, string type)
        {
            bool isContentOfType = false;
            // MediaType excludes parameters, so "application/json; charset=utf-8" compares as
            // "application/json". The comparison is an exact, case-sensitive string equality.
            if (response.Content?.Headers?.ContentType != null)
            {
                isContentOfType = response.Content.Headers.ContentType.MediaType == type;
            }
            return isContentOfType;
        }

        /// <summary>
        /// Get Route Descriptor From Configuration Depend On Request Path
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private XProxyRouteDescriptor GetRouteDescriptor(HttpRequest request)
        {
            // Returns null when no configuration or no routes exist, which makes InvokeAsync pass
            // the request on.
            if (CONFIGURATION.IsNull() || !CONFIGURATION.Routes.HasChild())
                return null;
            // The first route in configuration order wins. StartsWithSegments matches whole
            // segments, so "/proxy" matches "/proxy" and "/proxy/x" but not "/proxyx".
            XProxyRouteDescriptor routeDescriptor = CONFIGURATION.Routes
                                                            .Where(rd =>
                                                                !rd.Route.IsNullOrEmpty()
                                                                && request.Path.StartsWithSegments(rd.Route.ToNormalString()))
                                                            .FirstOrDefault();
            return routeDescriptor;
        }
    }
}
