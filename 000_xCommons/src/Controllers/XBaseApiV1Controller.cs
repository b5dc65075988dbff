/*
 * Base for version 1.0 API controllers: it fixes the route template and version for derived
 * controllers and passes the shared logger, configuration and validator through to
 * XBaseController.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using xCommons.Configurations;
using xCommons.Providers;

namespace xCommons.Controllers
{
    /// <summary>
    /// Version 1.0 controllers under api/v1.0/[controller].
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public abstract class XBaseApiV1Controller : XBaseController
    {
        protected XBaseApiV1Controller(ILogger logger, XAppConfiguration appConfiguration, XValidationProvider validationProvider)
            : base(logger, appConfiguration, validationProvider)
        {
        }
    }
}
