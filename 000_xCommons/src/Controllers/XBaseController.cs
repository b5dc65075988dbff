/*
 * Base for the program's controllers. It holds the logger, app configuration and validation
 * provider given by derived constructors, and turns exceptions into HTTP answers, mapping known
 * XException codes to fitting statuses.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using xCommons.Configurations;
using xCommons.Exceptions;
using xCommons.Extensions;
using xCommons.Providers;
using xExceptions.Constants;
using xExceptions.Models;

namespace xCommons.Controllers
{
    public abstract class XBaseController : ControllerBase
    {
        protected ILogger Logger { get; }
        protected XAppConfiguration AppConfiguration { get; }
        protected XValidationProvider ValidationProvider { get; }

        protected XBaseController(ILogger logger, XAppConfiguration appConfiguration, XValidationProvider validationProvider)
        {
            Logger = logger;
            AppConfiguration = appConfiguration;
            ValidationProvider = validationProvider;
        }

        /// <summary>
        /// When no action descriptor is set, the name falls back to the type name with "Controller"
        /// removed, e.g. UsersController gives "Users".
        /// </summary>
        [NonAction]
        public string GetControllerName() => ControllerContext?.ActionDescriptor?.ControllerName ?? GetType().Name.Replace("Controller", "");

        /// <summary>
        /// Answers with the XError of the exception and a status that fits its code; any other
        /// exception is an Unknown error with status 500.
        /// </summary>
        [NonAction]
        public ActionResult GetExceptionActionResult(Exception exception)
        {
            var error = (exception as XErrorException)?.Error;
            // Only an XErrorException carries an error; any other exception, and an
            // XErrorException built with a null error, is logged and answered as Unknown.
            if (error.IsNull())
            {
                Logger?.LogError(exception, "Unhandled exception");
                error = XException.Unknown.ToXError();
            }
            return StatusCode(GetStatusCode(error), error);
        }

        /// <summary>
        /// Named codes are matched first; any other id from 100 to 399 or 500 to 599 gives 400,
        /// e.g. 150, and any remaining id, such as 450 or 700, gives 500.
        /// </summary>
        private static int GetStatusCode(XError error) => error.Id switch
        {
            (int)XException.NotFound or (int)XException.NotVisible => StatusCodes.Status404NotFound,
            (int)XException.NotAllowed => StatusCodes.Status403Forbidden,
            (int)XException.NotAuthorized => StatusCodes.Status401Unauthorized,
            (int)XException.Duplicate => StatusCodes.Status409Conflict,
            (int)XException.Timeout => StatusCodes.Status504GatewayTimeout,
            >= 100 and < 400 or >= 500 and < 600 => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status500InternalServerError,
        };
    }
}
