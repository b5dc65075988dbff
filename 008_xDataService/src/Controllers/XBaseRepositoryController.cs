/*
 * Exposes create, read, query, update, existence and delete endpoints for one entity type by
 * passing each request to a generic repository. Actions that take a body first check ModelState.
 * Arguments are then checked through ValidationProvider, the matching repository method is
 * awaited, and its result is passed through ToDynamicObject and returned in a 200 response. Any
 * exception thrown along the way, including the BadRequest raised for invalid model state, is
 * caught and turned into a response by GetExceptionActionResult from the base class. Default
 * ordering and include builders are fixed at construction, and read actions pass them on only when
 * the caller sets useDefaultOrders or useDefaultIncludes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using xCommons.Configurations;
using xCommons.Controllers;
using xCommons.Extensions;
using xCommons.Providers;
using xDataService.Interfaces;
using xExceptions.Constants;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Controllers
{
    /// <summary>
    /// Lets these actions be reached without an authenticated user, and the abstract generic class
    /// is meant to be derived once per entity and key type.
    /// </summary>
    [AllowAnonymous]
    public abstract class XBaseRepositoryController<TEntity, TKey> : XBaseApiV1Controller, IXBaseRepositoryController<TEntity, TKey> where TEntity : XBaseEntity<TKey>
    {
        /// <summary>
        /// All persistence goes through this repository, and the controller keeps no other state
        /// between requests.
        /// </summary>
        public IXBaseRepository<TEntity, TKey> Repository { get; }
        /// <summary>
        /// May be null, since the constructor defaults it. In that case useDefaultOrders=true sends
        /// null to the repository, exactly as useDefaultOrders=false does.
        /// </summary>
        public Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }
        /// <summary>
        /// May be null as well. When it is, useDefaultIncludes has no effect, because null is
        /// passed either way.
        /// </summary>
        public Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

        /// <summary>
        /// Derived controllers supply the two optional builders to give the useDefaultOrders and
        /// useDefaultIncludes query flags any meaning.
        /// </summary>
        protected XBaseRepositoryController(ILogger<XBaseRepositoryController<TEntity, TKey>> logger, XAppConfiguration appConfiguration, XValidationProvider validationProvider, IXBaseRepository<TEntity, TKey> repository, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> defaultOrderBuilder = default, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> defaultIncludeBuilder = null) : base(logger, appConfiguration, validationProvider)
        {
            Repository = repository;
            DefaultOrderBuilder = defaultOrderBuilder;
            DefaultIncludeBuilder = defaultIncludeBuilder;
        }

        [HttpPost]
        public virtual async Task<ActionResult<TEntity>> Add([FromBody] TEntity item, CancellationToken cancellationToken = default)
        {
            try
            {
                // Rejects a body that failed model binding or annotation checks before validation
                // or the repository runs. The thrown exception lands in the catch below like any
                // other.
                if (!ModelState.IsValid) XException.BadRequest.Throw();

                // Guards against an empty or unparsable body that binds item to null.
                ValidationProvider.NotNull(item);
                var data = await Repository.AddAsync(item, cancellationToken: cancellationToken);

                // The entity returned by the repository, not the posted instance, is what gets
                // serialized back.
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpPost("AddOrUpdate")]
        public virtual async Task<ActionResult<TEntity>> AddOrUpdate([FromBody] TEntity item, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!ModelState.IsValid) XException.BadRequest.Throw();

                ValidationProvider.NotNull(item);
                // Whether this inserts or updates is decided inside the repository. The controller
                // treats both outcomes the same.
                var data = await Repository.AddOrUpdateAsync(item, cancellationToken: cancellationToken);

                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpPost("AddMany")]
        public virtual async Task<ActionResult> AddMany([FromBody] XBaseRangeRequest<TEntity> request, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!ModelState.IsValid) XException.BadRequest.Throw();

                // The null check on the request and the check on its Items are collected into one
                // group and awaited before any write is attempted.
                await ValidationProvider.GroupValidationBuilder().AddNotNull(request).AddNotZeroChilds(request.Items).ValidateGroupAsync();

                await Repository.AddRangeAsync(request.Items, cancellationToken: cancellationToken);
                // Bulk add returns an empty 200 and does not echo the stored items.
                return Ok();
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpGet("{id}")]
        public virtual async Task<ActionResult<TEntity>> Get([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // The id comes from the route segment, so a value that cannot be converted to TKey
                // fails during binding, before this check runs.
                ValidationProvider.NotNull(id);

                // ignoreSoftDeleteds defaults to true, so an id that was soft-deleted is looked up
                // under that filter unless the caller passes false.
                var data = await Repository.GetAsync(id, ignoreSoftDeleteds: ignoreSoftDeleteds, includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpGet]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetAll([FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // With all flags left at their defaults, the repository receives null for both
                // order and include builders.
                var data = await Repository.GetAllAsync(ignoreSoftDeleteds: ignoreSoftDeleteds, orderBuilder: useDefaultOrders ? DefaultOrderBuilder : null, includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpGet("FindOne/{query}")]
        public virtual async Task<ActionResult<TEntity>> FindOne([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // The route text is converted into a predicate over TEntity by the string
                // Expression extension, and that predicate is what the repository filters on.
                var data = await Repository.FindOneAsync(query.Expression<TEntity>(), ignoreSoftDeleteds: ignoreSoftDeleteds, includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpGet("FindMany/{query}")]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> FindMany([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // Same conversion as FindOne. Ordering is applied only when both useDefaultOrders
                // is set and a default order builder exists.
                var data = await Repository.FindManyAsync(query.Expression<TEntity>(), ignoreSoftDeleteds: ignoreSoftDeleteds, orderBuilder: useDefaultOrders ? DefaultOrderBuilder : null, includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpGet("Query")]
        public virtual async Task<ActionResult<XQueryResult<TEntity>>> Query([FromQuery] XQuery query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
        {
            try
            {
                ValidationProvider.NotNull(query);

                // predicate is passed as null, so the selection comes from the bound XQuery and
                // the soft-delete flag alone.
                var data = await Repository.QueryAsync(query, ignoreSoftDeleteds: ignoreSoftDeleteds, predicate: null, orderBuilder: useDefaultOrders ? DefaultOrderBuilder : null, includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpPut("{id}")]
        public virtual async Task<ActionResult<TEntity>> Update([FromRoute] TKey id, [FromBody] TEntity item, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!ModelState.IsValid) XException.BadRequest.Throw();

                // The route id and the body item are both null-checked in a single group. The
                // repository receives both and decides how they relate.
                await ValidationProvider.GroupValidationBuilder().AddNotNull(id, item).ValidateGroupAsync();

                var data = await Repository.UpdateAsync(id, item, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpPost("UpdateMany")]
        public virtual async Task<ActionResult<bool>> UpdateMany([FromBody] XBaseRangeRequest<TEntity> request, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!ModelState.IsValid) XException.BadRequest.Throw();

                await ValidationProvider.GroupValidationBuilder().AddNotNull(request).AddNotZeroChilds(request.Items).ValidateGroupAsync();

                // Unlike Update, bulk update uses POST and returns whatever UpdateRangeAsync
                // yields, wrapped like the other results.
                var data = await Repository.UpdateRangeAsync(request.Items, cancellationToken: cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpGet("{id}/IsExists")]
        public virtual async Task<ActionResult<bool>> IsExists([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
        {
            try
            {
                ValidationProvider.NotNull(id);

                // Arguments are positional here, so their order must match the repository
                // signature.
                var data = await Repository.IsExistsAsync(id, ignoreSoftDeleteds, cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpDelete("{id}")]
        public virtual async Task<ActionResult<TEntity>> Remove([FromRoute] TKey id, [FromQuery]bool softDelete = true, CancellationToken cancellationToken = default)
        {
            try
            {
                ValidationProvider.NotNull(id);

                // softDelete defaults to true, so a plain DELETE asks for a soft delete unless
                // softDelete=false is sent. The third argument is always true from this endpoint.
                TEntity data = await Repository.RemoveAsync(id, softDelete, true, cancellationToken);
                return Ok(data.ToDynamicObject());
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }

        [HttpPost("RemoveMany")]
        public virtual async Task<ActionResult> RemoveMany([FromBody] XBaseRangeRequest<TEntity> request, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default)
        {
            try
            {
                // The group null and item checks are what gate the bulk removal.
                await ValidationProvider.GroupValidationBuilder().AddNotNull(request).AddNotZeroChilds(request.Items).ValidateGroupAsync();

                // The single softDelete flag from the query string applies to every item in the
                // request.
                await Repository.RemoveRangeAsync(request.Items, softDelete, true, cancellationToken);
                return Ok();
            }
            catch (Exception ex) { return GetExceptionActionResult(ex); }
        }
    }
}
