/*
 * Exposes GET probe endpoints, each guarded by exactly one authorization policy, so a caller can
 * find out which policies their token satisfies. If a policy passes, the action returns 200 with
 * fixed text or with the caller's name. If it fails, the authorization middleware rejects the
 * request before the action runs. Every policy name used here must be registered with the
 * authorization options at startup, because ASP.NET Core throws when an endpoint names an unknown
 * policy. The constructor only forwards the injected logger, configuration, identity provider and
 * validation provider to the base identity controller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using xCommons.Attributes;
using xCommons.Configurations;
using xCommons.Providers;
using xIdentityHelper;
using xIdentityService.Controllers;
using xIdentityService.Interfaces;

namespace xAiApi.Controllers
{
    [RequireXPowered(false)]
    public class TestIdentityController : XBaseIdentityController
    {
        public TestIdentityController(ILogger<TestIdentityController> logger
            , XAppConfiguration appConfiguration
            , IXIdentityProvider identityProvider
            , XValidationProvider validationProvider
            ) : base(logger, appConfiguration, identityProvider, validationProvider)
        {
        }

        /// <summary>
        /// The four access probes return fixed text, so a 200 shows only that the named policy
        /// passed and says nothing else about the caller.
        /// </summary>
        [HttpGet("PassReadAccess")]
        [Authorize(Policy = XPolicies.ReadAccess)]
        public ActionResult<string> PassReadAccess()
        {
            return this.Ok("Read Access Passed ...");
        }

        [HttpGet("PassWriteAccess")]
        [Authorize(Policy = XPolicies.WriteAccess)]
        public ActionResult<string> PassWriteAccess()
        {
            return this.Ok("Write Access Passed ...");
        }

        [HttpGet("PassAdminAccess")]
        [Authorize(Policy = XPolicies.AdminAccess)]
        public ActionResult<string> PassAdminAccess()
        {
            return this.Ok("Admin Access Passed ...");
        }

        [HttpGet("PassManageAccess")]
        [Authorize(Policy = XPolicies.ManageAccess)]
        public ActionResult<string> PassManageAccess()
        {
            return this.Ok("Manage Access Passed ...");
        }

        [HttpGet("HiClaims")]
        [Authorize(Policy = XPolicies.User)]
        public ActionResult<string> HiClaims()
        {
            // Each claim is projected to a type and value pair to keep the JSON small. Ok wraps
            // the anonymous object, so the body is a JSON object with name and claims despite the
            // string return type.
            var result = new { Name = User?.Identity?.Name, Claims = User?.Claims.Select(c => new { c.Type, c.Value }) };
            return this.Ok(result);
        }

        [HttpGet("HiUser")]
        [Authorize(Policy = XPolicies.User)]
        public ActionResult<string> HiUser()
        {
            // If the identity has no name, interpolation renders it as empty, giving "Hi User:
            // ...".
            var result = $"Hi User: {User?.Identity?.Name} ...";
            return this.Ok(result);
        }

        /// <summary>
        /// The Enabled probes repeat the plain ones under a separate policy, so comparing HiUser
        /// with HiEnabledUser shows which of the two checks rejects a caller.
        /// </summary>
        [HttpGet("HiEnabledUser")]
        [Authorize(Policy = XPolicies.EnabledUser)]
        public ActionResult<string> HiEnabledUser()
        {
            var result = $"Hi User: {User?.Identity?.Name} is Enabled ...";
            return this.Ok(result);
        }

        [HttpGet("HiAgent")]
        [Authorize(Policy = XPolicies.Agent)]
        public ActionResult<string> HiAgent()
        {
            var result = $"Hi Agent: {User?.Identity?.Name} ...";
            return this.Ok(result);
        }

        [HttpGet("HiEnabledAgent")]
        [Authorize(Policy = XPolicies.EnabledAgent)]
        public ActionResult<string> HiEnabledAgent()
        {
            var result = $"Hi Agent: {User?.Identity?.Name} is Enabled ...";
            return this.Ok(result);
        }

        [HttpGet("HiAdmin")]
        [Authorize(Policy = XPolicies.Admin)]
        public ActionResult<string> HiAdmin()
        {
            var result = $"Hi Admin: {User?.Identity?.Name} ...";
            return this.Ok(result);
        }

        [HttpGet("HiEnabledAdmin")]
        [Authorize(Policy = XPolicies.EnabledAdmin)]
        public ActionResult<string> HiEnabledAdmin()
        {
            var result = $"Hi Admin: {User?.Identity?.Name} is Enabled ...";
            return this.Ok(result);
        }
    }
}
