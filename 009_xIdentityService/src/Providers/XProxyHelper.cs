/*
 * Builds and checks proxy URLs from the proxy configuration. NormalizeHost and GetRoutes supply
 * the trimmed host and the route list, FindRoute picks a route by predicate, and
 * PrepareActionUrlForXProxyRoute joins host, route and a fully encoded target URL. That one
 * encoded segment is the form the proxy middleware decodes after stripping the route prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using xCommons.Extensions;
using xExceptions.Constants;
using xIdentityService.Configuration;
using xIdentityService.Interfaces;

namespace xIdentityService.Providers
{
    /// <summary>
    /// Expose XProxyHelper Methods
    /// </summary>
    public class XProxyHelper : IXProxyHelper
    {
        /// <summary>
        /// Expose Proxy Configuration
        /// </summary>
        public XProxyConfiguration Configuration { get; }

        /// <summary>
        /// Construct XProxyHelper
        /// </summary>
        /// <param name="configuration"></param>
        public XProxyHelper(XProxyConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary> 
        /// Validate Proxy Middleware Configuration 
        /// </summary>
        /// <returns></returns> 
        public bool ValidateConfiguration()
        {
            // True only when a configuration exists, its Host is a non-empty valid URL, and at
            // least one route is configured.
            bool isValid = this.Configuration.IsNull() ||
                     this.Configuration.Host.IsNullOrEmpty() ||
                             !this.Configuration.Host.IsValidUrl() ||
                             !this.Configuration.Routes.HasChild() ? false : true;
            return isValid;
        }

        /// <summary>
        /// Normalize Proxy Main Host to not contains slash at the end of it
        /// </summary>
        /// <returns></returns>
        public string NormalizeHost()
        {
            string host = string.Empty;
            if (!(this.Configuration.IsNull() ||
                     this.Configuration.Host.IsNullOrEmpty() ||
                     !this.Configuration.Host.IsValidUrl()))
            {
                host = this.Configuration.Host.ToNormalString();

                if (host.EndsWith("/"))
                    host = host.Substring(0, host.Length - 1);
            }
            return host;
        }

        /// <summary>
        /// Get All Routes Descriptors
        /// </summary>
        /// <returns></returns>
        public IEnumerable<XProxyRouteDescriptor> GetRoutes()
        {
            if (this.Configuration.IsNull())
                return null; 
            // Returns the configured collection itself, or null when there is no configuration.
            return this.Configuration.Routes;
        }

        /// <summary>
        /// Get Routes Urls of X Proxy Routes
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetRouteUrls()
        {
            // A non-empty host implies the configuration exists, so GetRoutes is not null below.
            string normalHost = NormalizeHost();
            if (normalHost.IsNullOrEmpty())
                return null;
            IEnumerable<string> routeUrls =
                this.GetRoutes().Select(r => normalHost + r.Route);          
            return routeUrls;
        }

        /// <summary>
        /// Find Matched X Proxy Route base on the specified where clause
        /// </summary>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public XProxyRouteDescriptor FindRoute(Expression<Func<XProxyRouteDescriptor, bool>> whereClause)
        {
            if (whereClause.IsNull())
                return null;
            // The expression is compiled on every call. The first route in configuration order
            // that satisfies it is returned, or null when none does.
            var whereClauseAsFunc = whereClause.Compile();
            XProxyRouteDescriptor descriptor =
                this.GetRoutes().Where(whereClauseAsFunc).FirstOrDefault();
            return descriptor;           
        }

        /// <summary>
        /// Prepare Given Url to wrapped with the specified X Proxy Route 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="descriptor"></param>
        /// <returns></returns>
        public string PrepareActionUrlForXProxyRoute(string url, XProxyRouteDescriptor descriptor)
        { 
            if (!(url.IsValidUrl() && !url.IsNullOrEmpty() && this.ValidateConfiguration()))
                throw XException.InvalidArgs.ToException();
            XProxyRouteDescriptor matchedRoute = this.GetRoutes().
                       Where(r => r.IsSameContent(descriptor)).FirstOrDefault(); 
            if (matchedRoute.IsNull() || matchedRoute.Route.IsNullOrEmpty())
                throw XException.InvalidArgs.ToException();
            string normalHost = NormalizeHost();
            if (!normalHost.IsValidUrl() || normalHost.IsNullOrEmpty())
                throw XException.InvalidArgs.ToException();
            url = normalHost + matchedRoute.Route + "/" + System.Web.HttpUtility.UrlEncode(url); 
            return url;
        }

        /// <summary>
        /// Prepare Given Url to wrapped with the specified X Proxy Route equals to where clause
        /// </summary>
        /// <param name="url"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public string PrepareActionUrlForXProxyRoute(string url, Expression<Func<XProxyRouteDescriptor, bool>> whereClause)
        {
            if (!(url.IsValidUrl() && !url.IsNullOrEmpty() && !whereClause.IsNull() && this.ValidateConfiguration()))
                throw XException.InvalidArgs.ToException();
            // The URL and configuration checks are repeated inside the overload called next, which
            // also throws when the predicate found no matching route.
            XProxyRouteDescriptor descriptor = this.FindRoute(whereClause);         
            string finalUrl = this.PrepareActionUrlForXProxyRoute(url, descriptor);
            return finalUrl;
        }

    }
}
