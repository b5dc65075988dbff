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
            // Valid only with a configuration, a non-empty host that passes IsValidUrl, and at
            // least one route.
            bool c = this.Configuration.IsNull() ||
                     this.Configuration.Host.IsNullOrEmpty() ||
                             !this.Configuration.Host.IsValidUrl() ||
                             !this.Configuration.Routes.HasChild() ? false : true;
            return c;
        }

        /// <summary>
        /// Normalize Proxy Main Host to not contains slash at the end of it
        /// </summary>
        /// <returns></returns>
        public string NormalizeHost()
        {
            string h = string.Empty;
            if (!(this.Configuration.IsNull() ||
                     this.Configuration.Host.IsNullOrEmpty() ||
                     !this.Configuration.Host.IsValidUrl()))
            {
                h = this.Configuration.Host.ToNormalString();

                if (h.EndsWith("/"))
                    h = h.Substring(0, h.Length - 1);
            }
            return h;
        }

        /// <summary>
        /// Get All Routes Descriptors
        /// </summary>
        /// <returns></returns>
        public IEnumerable<XProxyRouteDescriptor> GetRoutes()
        {
            if (this.Configuration.IsNull())
                return null; 
            // Null when there is no configuration. GetRouteUrls avoids this case because
            // NormalizeHost returns an empty string first.
            return this.Configuration.Routes;
        }

        /// <summary>
        /// Get Routes Urls of X Proxy Routes
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetRouteUrls()
        {
            string normalHost = NormalizeHost();
            if (normalHost.IsNullOrEmpty())
                return null;
            IEnumerable<string> descriptors =
                this.GetRoutes().Select(r => normalHost + r.Route);          
            return descriptors;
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
            // The expression is compiled again on every call.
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
            XProxyRouteDescriptor d = this.GetRoutes().
                       Where(r => r.IsSameContent(descriptor)).FirstOrDefault(); 
            if (d.IsNull() || d.Route.IsNullOrEmpty())
                throw XException.InvalidArgs.ToException();
            string normalHost = NormalizeHost();
            if (!normalHost.IsValidUrl() || normalHost.IsNullOrEmpty())
                throw XException.InvalidArgs.ToException();
            url = normalHost + d.Route + "/" + System.Web.HttpUtility.UrlEncode(url); 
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
            XProxyRouteDescriptor d = this.FindRoute(whereClause);         
            string finalUrl = this.PrepareActionUrlForXProxyRoute(url, d);
            return finalUrl;
        }

    }
}
