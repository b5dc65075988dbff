using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using xIdentityService.Configuration;

namespace xIdentityService.Interfaces
{
    /// <summary>
    /// FindRoute and PrepareActionUrlForXProxyRoute take expression trees, so a lambda converts but
    /// an existing Func&lt;XProxyRouteDescriptor, bool&gt; variable does not. A bare null second
    /// argument matches both PrepareActionUrlForXProxyRoute overloads.
    /// </summary>
    public interface IXProxyHelper
    {
        XProxyConfiguration Configuration { get; }
        string NormalizeHost();
        bool ValidateConfiguration();
        /// <summary>
        /// Gets all route Urls.
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> GetRouteUrls();
        /// <summary>
        /// Gets all available routes.
        /// </summary>
        /// <returns></returns>
        IEnumerable<XProxyRouteDescriptor> GetRoutes();
        /// <summary>
        /// Prepares action url for the specified route.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="descriptor"></param>
        /// <returns></returns>
        string PrepareActionUrlForXProxyRoute(string url, XProxyRouteDescriptor descriptor);
        /// <summary>
        /// Prepares action url for specified route descriptor in table.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        string PrepareActionUrlForXProxyRoute(string url, Expression<Func<XProxyRouteDescriptor, bool>> whereClause);
        /// <summary>
        /// Finds specified route descriptor in table.
        /// </summary>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        XProxyRouteDescriptor FindRoute(Expression<Func<XProxyRouteDescriptor, bool>> whereClause);
    }
}
