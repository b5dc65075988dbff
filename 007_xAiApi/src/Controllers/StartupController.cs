/*
 * Answers GET requests on the site root without authentication, returning the configured welcome
 * text so callers can check that the service responds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using xCommons.Configurations;
using xCommons.Controllers;
using xCommons.Providers;

namespace xAiApi.Controllers
{
    [Route("")]
    [AllowAnonymous]
    public class StartupController : XBaseController
    {
        public StartupController(ILogger<StartupController> logger
            , XAppConfiguration appConfiguration
            , XValidationProvider validationProvider
            ) : base(logger, appConfiguration, validationProvider)
        {
        }

        /// <summary>
        /// With the empty class route, this action is the handler for GET on the site root.
        /// </summary>
        [HttpGet("")]
        [AllowAnonymous]
        public virtual ActionResult<string> Index()
        {
            var controllerName = this.GetControllerName();
            // A missing welcome message gives an empty 200 body rather than a null one.
            var data = base.AppConfiguration.WelcomeMessage ?? "";
            return this.Ok(data);
        }
    }
}
