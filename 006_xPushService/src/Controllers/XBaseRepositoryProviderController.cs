/*
 * Generic abstract API controller that exposes create, update, delete, existence, count, lookup
 * and query endpoints for one entity type, and hands every data operation to an injected entity
 * provider tied to a hub type. Each HTTP action follows the same path: it checks model state,
 * calls the matching provider method, converts the result with ToDynamicObject and returns it as
 * 200 OK. Any exception raised along the way is caught and turned into a response by
 * GetExceptionActionResult. Add, Update and Remove also pass the caller's connection id to the
 * provider. The default order and include builders given to the constructor are used only when a
 * request sets the matching query flag.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using xCommons.Configurations;
using xCommons.Extensions;
using xDataService.Extensions;
using xIdentityService.Controllers;
using xIdentityService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Interfaces;
using static xExceptions.Constants.XException;
using static xCommons.Extensions.ExceptionExtensions;

namespace xPushService.Controllers
{
    /// <summary>
    /// Lets the actions declared here run without an authenticated user.
    /// </summary>
    [AllowAnonymous]
    public abstract class XBaseRepositoryProviderController<TEntity, TKey, THub> : XBaseIdentityApiV1Controller, IXBaseRepositoryProviderController<TEntity, TKey, THub>
           where TEntity : XBaseEntity<TKey>
           where THub : Base.XBaseEntityHub<TEntity, TKey>
    {
        /// <summary>
        /// Every action, including SendPush, goes through this provider; the controller holds no
        /// data state of its own.
        /// </summary>
        public IXBaseEntityProvider<TEntity, TKey, THub> Provider { get; }
        /// <summary>
        /// May be null; it reaches the provider only when a request sets useDefaultOrders,
        /// otherwise null is passed in its place.
        /// </summary>
        public Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }
        /// <summary>
        /// May be null; it reaches the provider only when a request sets useDefaultIncludes,
        /// otherwise null is passed in its place.
        /// </summary>
        public Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, Object>> DefaultIncludeBuilder { get; }

        protected XBaseRepositoryProviderController
        (
            ILogger logger,
            XAppConfiguration appConfiguration,
            IXIdentityProvider identityProvider,
            xCommons.Providers.XValidationProvider validationProvider,
            IXBaseEntityProvider<TEntity, TKey, THub> provider,
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> defaultOrderBuilder = null,
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, Object>> defaultIncludeBuilder = null
        ) : base(logger, appConfiguration, identityProvider, validationProvider)
        {
            this.Provider = provider;
            this.DefaultOrderBuilder = defaultOrderBuilder;
            this.DefaultIncludeBuilder = defaultIncludeBuilder;
        }

        [HttpPost]
        public virtual async Task<ActionResult<TEntity>> Add([FromBody] TEntity item, [FromQuery] Boolean saveChanges = true, CancellationToken cancellationToken = default)
        {
            try
            {
                // Throw raises an exception instead of returning 400 directly, so a binding
                // failure goes through the same catch block and GetExceptionActionResult as every
                // other error.
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // Rejects a missing body before the provider is called; the check's exception is
                // handled by the catch below.
                this.ValidationProvider.NotNull(item);

                // The caller's connection id travels with the entity, so the provider knows which
                // client made the change.
                var entity = await this.Provider.AddAsync(item, saveChanges, this.GetConnectionId(), cancellationToken);

                // The provider's result is converted with ToDynamicObject before it is sent, so
                // the response body is that converted object rather than the TEntity itself.
                return Ok(entity.ToDynamicObject());
            }
            catch (Exception exc)
            {
                // Every failure, whether from validation, the provider or cancellation, becomes
                // whatever action result this helper builds.
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpPut("{id}")]
        public virtual async Task<ActionResult<TEntity>> Update([FromRoute] TKey id, [FromBody] TEntity item, [FromQuery] Boolean saveChanges = true, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                this.ValidationProvider.NotNull(item);

                // The key comes from the route and the new values from the body; both go to the
                // provider separately.
                var entity = await this.Provider.UpdateAsync(id, item, saveChanges, this.GetConnectionId(), cancellationToken);

                return Ok(entity.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpDelete("{id}")]
        public virtual async Task<ActionResult<TEntity>> Remove([FromRoute] TKey id, [FromQuery] Boolean softDelete = true, [FromQuery] Boolean saveChanges = true, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // Both flags default to true, so a plain DELETE asks for a soft delete and saves
                // at once; a hard delete needs softDelete=false in the query.
                var entity = await this.Provider.RemoveAsync(id, softDelete, saveChanges, this.GetConnectionId(), cancellationToken);

                return Ok(entity.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet("{id}/[action]")]
        public virtual async Task<ActionResult<Boolean>> IsExists([FromRoute] TKey id, [FromQuery] Boolean ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // The boolean goes back as is, without the dynamic-object conversion used for
                // entities.
                var exists = await this.Provider.IsExistsAsync(id, ignoreSoftDeleteds, cancellationToken);

                return Ok(exists);
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet("Count")]
        public virtual async Task<ActionResult<Int64>> Count([FromQuery] Boolean ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // The count is an Int64 and, like IsExists, is returned without conversion.
                var count = await this.Provider.CountAsync(ignoreSoftDeleteds, cancellationToken);

                return this.Ok(count);
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet("{id}")]
        public virtual async Task<ActionResult<TEntity>> Get([FromRoute] TKey id, [FromQuery] Boolean ignoreSoftDeleteds = true, [FromQuery] Boolean useDefaultIncludes = false, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // useDefaultIncludes defaults to false, so related data is loaded only when the
                // caller asks for the default includes.
                var entity = await this.Provider.GetAsync(id, ignoreSoftDeleteds, useDefaultIncludes ? this.DefaultIncludeBuilder : null, cancellationToken);

                return Ok(entity.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetAll
            (
            [FromQuery] Boolean ignoreSoftDeleteds = true,
            [FromQuery] Boolean useDefaultOrders = false,
            [FromQuery] Boolean useDefaultIncludes = false,
                CancellationToken cancellationToken = default
            )
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // Each builder is passed only when its flag is true; with both flags false, null
                // goes in for both builder arguments.
                var entities = await this.Provider.GetAllAsync(
                    ignoreSoftDeleteds,
                    useDefaultOrders ? this.DefaultOrderBuilder : null,
                    useDefaultIncludes ? this.DefaultIncludeBuilder : null,
                    cancellationToken
                );

                return Ok(entities.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet("FindOne/{query}")]
        public virtual async Task<ActionResult<TEntity>> FindOne
            (
                [FromRoute] String query,
                [FromQuery] Boolean ignoreSoftDeleteds = true,
                [FromQuery] Boolean useDefaultIncludes = false,
                CancellationToken cancellationToken = default
            )
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // The route segment is parsed into a predicate over TEntity; a query that cannot
                // be parsed throws here and ends in the catch block.
                Expression<Func<TEntity, Boolean>> expression = query.Expression<TEntity>();

                // Includes are the only optional shaping here; ordering does not apply to a single
                // result.
                var entity = await this.Provider.FindOneAsync(
                    expression,
                    ignoreSoftDeleteds,
                    useDefaultIncludes ? this.DefaultIncludeBuilder : null,
                    cancellationToken
                );

                return Ok(entity.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet("FindMany/{query}")]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> FindMany
            (
                [FromRoute] String query,
                [FromQuery] Boolean ignoreSoftDeleteds = true,
                [FromQuery] Boolean useDefaultOrders = false,
                [FromQuery] Boolean useDefaultIncludes = false,
                CancellationToken cancellationToken = default
            )
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // Same parsing as FindOne, but the predicate may match many entities, which can
                // also be ordered.
                Expression<Func<TEntity, Boolean>> expression = query.Expression<TEntity>();

                var entities = await this.Provider.FindManyAsync(
                    expression,
                    ignoreSoftDeleteds,
                    useDefaultOrders ? this.DefaultOrderBuilder : null,
                    useDefaultIncludes ? this.DefaultIncludeBuilder : null,
                    cancellationToken
                );

                return Ok(entities.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        [HttpGet("Query")]
        public virtual async Task<ActionResult<XQueryResult<TEntity>>> Query
            (
                [FromQuery] XQuery query,
                [FromQuery] Boolean ignoreSoftDeleteds = true,
                [FromQuery] Boolean useDefaultOrders = false,
                [FromQuery] Boolean useDefaultIncludes = false,
                CancellationToken cancellationToken = default
            )
        {
            try
            {
                if (!this.ModelState.IsValid) Throw(InvalidData);

                // A query that is null or still at its default values is replaced with one
                // normalized against the provider's data configuration before it is run.
                if (query.IsNullOrDefault()) query = query.NormalizeQuery(this.Provider.DataConfiguration);

                // The third argument is always null from this endpoint; the order and include
                // builders follow their flags as in the other actions.
                var queryResult = await this.Provider.QueryAsync(
                    query,
                    ignoreSoftDeleteds,
                    null,
                    useDefaultOrders ? this.DefaultOrderBuilder : null,
                    useDefaultIncludes ? this.DefaultIncludeBuilder : null,
                    cancellationToken
                );

                // The whole query result, not just the entities, is converted for the response.
                return Ok(queryResult.ToDynamicObject());
            }
            catch (Exception exc)
            {
                return this.GetExceptionActionResult(exc);
            }
        }

        /// <summary>
        /// NonAction keeps this method out of routing, so only server code can call it. Unlike the
        /// HTTP actions it has no try/catch, and any exception from the provider reaches the
        /// caller.
        /// </summary>
        [NonAction]
        public virtual async Task SendPush(String action, String payLoad, String connectionId = default, CancellationToken cancellationToken = default)
        {
            await this.Provider.SendPush(action, payLoad, connectionId, cancellationToken);
        }
    }
}
