/*
 * Abstract bases that turn XBaseIdentityController into API controllers: they add API controller
 * behaviour, the RequireXPowered attribute and attribute routes, and only pass their dependencies
 * up to the base constructor. A concrete controller derives from one or the other depending on
 * whether its route should carry an API version.
 */
using xExceptions.Constants;
using xCommons.Attributes;
using xCommons.Extensions;
using xIdentityModels.Constants;
using xIdentityModels.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using xCommons.Configurations;
using xIdentityService.Constants;
using xCommons.Providers;
using xIdentityService.Interfaces;

namespace xIdentityService.Controllers
{
    [ApiController]
    [RequireXPoweredAttribute(true)]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public abstract class XBaseIdentityApiController : XBaseIdentityController
    {
        protected XBaseIdentityApiController(
            ILogger logger,
            XAppConfiguration appConfiguration,
            IXIdentityProvider identityProvider,
            XValidationProvider validationProvider
        )
        : base(
            logger,
            appConfiguration,
            identityProvider,
            validationProvider
        )
        {
        }
    }

    [ApiController]
    [ApiVersion("1.0")]
    [RequireXPoweredAttribute(true)]
    [Route("api/v{version:apiVersion}/[controller]")]
    public abstract class XBaseIdentityApiV1Controller : XBaseIdentityApiController
    {
        protected XBaseIdentityApiV1Controller(
            ILogger logger,
            XAppConfiguration appConfiguration,
            IXIdentityProvider identityProvider,
            XValidationProvider validationProvider
        )
        : base(
            logger,
            appConfiguration,
            identityProvider,
            validationProvider
        )
        {
        }
    }
}
