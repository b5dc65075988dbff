/*
 * Gates MVC actions on a shared header value. Every applied instance runs as an authorization
 * filter, but only the one MVC reports as the effective policy acts. Header and configured value
 * are compared after trimming and lower-casing.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Configurations;
using xCommons.Extensions;
using xExceptions.Constants;

namespace xCommons.Attributes
{
    /// <summary>
    /// When required, a request passes only with the header X-PoweredBy equal to
    /// XAppConfiguration.XPoweredValue; otherwise it is answered 401. The attribute nearest to the
    /// action decides.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class RequireXPoweredAttribute : Attribute, IAuthorizationFilter
    {
        public const string HEADER_NAME = "X-PoweredBy";

        public bool Required { get; }

        public RequireXPoweredAttribute(bool required)
        {
            Required = required;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var nearest = context.FindEffectivePolicy<RequireXPoweredAttribute>();
            // Instances on the controller and on the action both run, so the nearest one alone
            // decides; RequireXPowered(false) on an action lifts a controller-level requirement.
            if (!ReferenceEquals(nearest, this) || !Required)
            {
                return;
            }
            var expected = context.HttpContext.RequestServices.GetService<XAppConfiguration>()?.XPoweredValue;
            string value = context.HttpContext.Request.Headers[HEADER_NAME];
            // A missing configuration or an empty XPoweredValue rejects every request, whatever
            // header is sent.
            if (expected.IsNullOrEmpty() || value.ToNormalString() != expected.ToNormalString())
            {
                context.Result = new UnauthorizedObjectResult(XException.NotAuthorized.ToXError());
            }
        }
    }
}
