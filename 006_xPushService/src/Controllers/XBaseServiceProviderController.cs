/*
 * Exposes a generic REST controller that forwards create, update, delete, existence, count, lookup
 * and query requests for one entity type to an injected DTO provider. Each action follows the same
 * path: check model binding, read the caller's connection id where the call changes data, hand the
 * request to the provider, and wrap the result as a dynamic object in a 200 response. Failures
 * from any step are turned into a response by the inherited GetExceptionActionResult instead of
 * escaping the action. The provider, default order builder and default include builder are set
 * once in the constructor and shared by every action. Derived controllers supply the concrete
 * types and may override any virtual action.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore.Query;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

using xExceptions;
using xExceptions.Constants;

using xModels.Base;
using xModels.Dtos;

using xCommons.Configurations;
using xCommons.Providers;
using xCommons.Extensions;

using xDataService.Extensions;

using xIdentityModels;

using xIdentityService.Extensions;
using xIdentityService.Controllers;
using xIdentityService.Interfaces;

using xPushService.Base;
using xPushService.Interfaces;
using xPushService.Extensions;

namespace xPushService.Controllers
{
	/// <summary>
	/// Applied to the class, so every action here can be reached without authentication; in ASP.NET
	/// Core AllowAnonymous takes precedence over Authorize attributes on the same endpoint.
	/// </summary>
	[AllowAnonymous]
	public abstract class XBaseServiceProviderController<TEntity, TDto, TKey, THub> : XBaseIdentityApiV1Controller, IXBaseServiceProviderController<TEntity, TDto, TKey, THub>
		where TEntity : XBaseEntity<TKey>
		where TDto : XBaseEntityDto<TKey>
		where THub : XBaseDtoHub<TEntity, TDto, TKey>
	{
		/// <summary> Provider </summary>
		public IXBaseDtoProvider<TEntity, TDto, TKey, THub> Provider { get; }
		/// <summary> Default Order Builder </summary>
		public Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }
		/// <summary> Default Include Builder </summary>
		public Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

		#region Constructors
		/// <summary>
		/// XBaseServiceProviderController Constructor
		/// </summary>
		/// <param name="logger">Logger value</param>
		/// <param name="appConfiguration">App Configuration</param>
		/// <param name="identityProvider">Identity Provider</param>
		/// <param name="validationProvider">Validation Provider</param>
		/// <param name="provider">Dto Provider</param>
		/// <param name="defaultOrderBuilder">Default Order Builder</param>
		/// <param name="defaultIncludeBuilder">Default Include Builder</param>
		public XBaseServiceProviderController(
			ILogger logger,
			XAppConfiguration appConfiguration,

			IXIdentityProvider identityProvider,

			XValidationProvider validationProvider,

			IXBaseDtoProvider<TEntity, TDto, TKey, THub> provider,

			Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> defaultOrderBuilder = null,
			Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> defaultIncludeBuilder = null
		) : base(
				logger,
				appConfiguration,

				identityProvider,

				validationProvider
		)
		{
			// Every action depends on this provider, so it must be non-null.
			Provider = provider;
			// Optional and null by default; when it is null, useDefaultOrders=true still sends a
			// null order builder to the provider.
			DefaultOrderBuilder = defaultOrderBuilder;
			// Optional and null by default; when it is null, useDefaultIncludes=true still sends a
			// null include builder.
			DefaultIncludeBuilder = defaultIncludeBuilder;
		}
		#endregion

		/// <summary>
		/// Add Dto to Database
		/// </summary>
		/// <param name="item">Dto value</param>
		/// <param name="saveChanges">Save changes on database</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Dto</returns>
		[HttpPost]
		public virtual async Task<ActionResult<TDto>> Add(
			[FromBody] TDto item,
			[FromQuery] bool saveChanges = true,
			CancellationToken cancellationToken = default
		)
		{
			// Every action wraps its whole body in try/catch, so validation failures and provider
			// errors both reach GetExceptionActionResult.
			try
			{
				// Rejects the request when ASP.NET Core model binding or validation of the body
				// and query failed, before the provider is called.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// A missing or unparsable JSON body can bind to null, and this check runs before
				// the provider sees it.
				ValidationProvider.NotNull(item);

				// Taken from the base class and passed to the provider together with the change,
				// so the push raised by the write can be tied to the calling connection.
				var connectionId = GetConnectionId();

				// With saveChanges=false the provider is asked not to commit; the query flag
				// defaults to true.
				var entry = await Provider.AddAsync(
					item,
					saveChanges,
					connectionId,
					cancellationToken
				);

				// The entry is returned as a dynamic object rather than as the typed TDto.
				return Ok(entry.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Maps any exception, including the BadRequest raised above, to the error result
				// chosen by the base controller.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Update Dto on Database
		/// </summary>
		/// <param name="id">Id value</param>
		/// <param name="item">Dto value</param>
		/// <param name="saveChanges">Save changes on database</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Dto</returns>
		[HttpPut("{id}")]
		public virtual async Task<ActionResult<TDto>> Update(
			[FromRoute] TKey id,
			[FromBody] TDto item,
			[FromQuery] bool saveChanges = true,
			CancellationToken cancellationToken = default
		)
		{
			// Has the same validate, connection id and provider sequence as Add, with the route id
			// passed alongside the body.
			try
			{
				// Route, body and query must all bind cleanly; a TKey that fails to convert from
				// the route segment makes ModelState invalid.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// The id comes only from the route; the body is checked for null but is not
				// compared with the route id here.
				ValidationProvider.NotNull(item);

				// Forwarded so the update's push can be linked to the caller's connection.
				var connectionId = GetConnectionId();

				// The route id and the body are handed to the provider separately, so the provider
				// decides which id applies.
				var entry = await Provider.UpdateAsync(
					id,
					item,
					saveChanges,
					connectionId,
					cancellationToken
				);

				// Returns the provider's updated entry, not the request body.
				return Ok(entry.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Errors from the provider, such as a missing id, come back through the base
				// mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Remove Dto from Database
		/// </summary>
		/// <param name="id">Id value</param>
		/// <param name="softDelete">Soft delete on database. Default value is true. Use only when you have ISoftDeleted implementation</param>
		/// <param name="saveChanges">Save changes on database</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Dto</returns>
		[HttpDelete("{id}")]
		public virtual async Task<ActionResult<TDto>> Remove(
			[FromRoute] TKey id,
			[FromQuery] bool softDelete = true,
			[FromQuery] bool saveChanges = true,
			CancellationToken cancellationToken = default
		)
		{
			// Has no body, so unlike Add and Update there is no null check.
			try
			{
				// Only route and query binding can fail here.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Forwarded so the removal push can be linked to the caller.
				var connectionId = GetConnectionId();

				// softDelete defaults to true, so a plain DELETE asks for a soft delete unless the
				// client sends softDelete=false.
				var entry = await Provider.RemoveAsync(
					id,
					softDelete,
					saveChanges,
					connectionId,
					cancellationToken
				);

				// The removed entry is returned, so the client receives its last state.
				return Ok(entry.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Uses the same base error mapping as the other writes.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Is Dto Exists on Database with given Id
		/// </summary>
		/// <param name="id">Dto Id</param>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Bool</returns>
		[HttpGet("{id}/[action]")]
		public virtual async Task<ActionResult<bool>> IsExists(
			[FromRoute] TKey id,
			[FromQuery] bool ignoreSoftDeleteds = true,
			CancellationToken cancellationToken = default
		)
		{
			// A read-only check, so no connection id is read.
			try
			{
				// Fails when the route id cannot convert to TKey.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Passes only the id, the soft-delete flag and the token.
				var result = await Provider.IsExistsAsync(
					id,
					ignoreSoftDeleteds,
					cancellationToken: cancellationToken
				);

				// Returns the boolean directly, not wrapped as a dynamic object.
				return Ok(result);
			}
			catch (Exception exc)
			{
				// Uses the shared base error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Count of Dto on Database
		/// </summary>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Int</returns>
		[HttpGet("Count")]
		public virtual async Task<ActionResult<long>> Count(
			[FromQuery] bool ignoreSoftDeleteds = true,
			CancellationToken cancellationToken = default
		)
		{
			// The route template is the literal "Count"; ASP.NET Core ranks literal segments above
			// "{id}", so GET Count reaches this action and not Get.
			try
			{
				// Only the query flag can fail to bind here.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// ignoreSoftDeleteds defaults to true, matching the other reads.
				var count = await Provider.CountAsync(
					ignoreSoftDeleteds,
					cancellationToken
				);

				// Returns the long count directly.
				return Ok(count);
			}
			catch (Exception exc)
			{
				// Uses the shared base error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Get Dto from Database with given Dto Id
		/// </summary>
		/// <param name="id">Dto Id</param>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="useDefaultIncludes">Use Default Includes configured on controller</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Dto</returns>
		[HttpGet("{id}")]
		public virtual async Task<ActionResult<TDto>> Get(
			[FromRoute] TKey id,
			[FromQuery] bool ignoreSoftDeleteds = true,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default
		)
		{
			// Reads one entity by key, optionally with the controller's default includes.
			try
			{
				// Fails when the route id cannot convert to TKey.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Includes are used only when the client sends useDefaultIncludes=true and a
				// builder was supplied to the constructor; otherwise null goes to the provider.
				var item = await Provider.GetAsync(
					id,
					ignoreSoftDeleteds,
					includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null,
					cancellationToken: cancellationToken
				);

				// The item is wrapped as a dynamic object like the write results.
				return Ok(item.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Uses the shared base error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Get All Dtos on Database
		/// </summary>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="useDefaultOrders">Use Default Orders configured on controller</param>
		/// <param name="useDefaultIncludes">Use Default Includes configured on controller</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Dtos</returns>
		[HttpGet]
		public virtual async Task<ActionResult<IEnumerable<TDto>>> GetAll(
			[FromQuery] bool ignoreSoftDeleteds = true,
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default
		)
		{
			// Returns every entity, with ordering and includes applied only on request.
			try
			{
				// Only the query flags can fail to bind.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Each builder is used only when its flag is true, so by default the provider
				// receives no order and no include builder.
				var result = await Provider.GetAllAsync(
					ignoreSoftDeleteds,
					orderBuilder: useDefaultOrders ? DefaultOrderBuilder : null,
					includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null,
					cancellationToken: cancellationToken
				);

				// The whole collection is converted in one call.
				return Ok(result.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Uses the shared base error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Find Single Dto
		/// </summary>
		/// <param name="query">Query Expression From Route</param>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="useDefaultIncludes">Use Default Includes configured on controller</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task Dto</returns>
		[HttpGet("FindOne/{query}")]
		public virtual async Task<ActionResult<TDto>> FindOne(
			[FromRoute] string query,
			[FromQuery] bool ignoreSoftDeleteds = true,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default
		)
		{
			// The predicate is read as a string from the route segment and turned into an
			// expression tree over TEntity.
			try
			{
				// Only route and query binding are checked before parsing.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Starts as a predicate that matches every entity, so a null or empty query still
				// reaches FindOneAsync with a predicate.
				Expression<Func<TEntity, bool>> whereBuilder = q => true;

				// Any exception raised while parsing the string lands in the catch below.
				if (!query.IsNullOrEmpty())
					whereBuilder = query.Expression<TEntity>();

				// The provider picks a single match for the predicate under the soft-delete flag.
				var item = await Provider.FindOneAsync(
					whereBuilder,
					ignoreSoftDeleteds,
					includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null,
					cancellationToken: cancellationToken
				);

				// Wrapped as a dynamic object like Get.
				return Ok(item.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Parse and provider errors share this error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Find Multiple Dtos
		/// </summary>
		/// <param name="query">Query Expression From Route</param>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="useDefaultOrders">Use Default Orders configured on controller</param>
		/// <param name="useDefaultIncludes">Use Default Includes configured on controller</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task List of Dto</returns>
		[HttpGet("FindMany/{query}")]
		public virtual async Task<ActionResult<IEnumerable<TDto>>> FindMany(
			[FromRoute] string query,
			[FromQuery] bool ignoreSoftDeleteds = true,
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default
		)
		{
			// Matches FindOne, except ordering can also be requested and the default predicate
			// differs.
			try
			{
				// Only route and query binding are checked.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Unlike FindOne this starts as null, so a null or empty query passes a null
				// predicate and the provider decides how to treat it.
				Expression<Func<TEntity, bool>> whereBuilder = null;

				// The route string is parsed into a predicate over TEntity; parse errors are
				// caught below.
				if (!query.IsNullOrEmpty())
					whereBuilder = query.Expression<TEntity>();

				// Named arguments keep the optional provider parameters aligned.
				var result = await Provider.FindManyAsync(
					predicate: whereBuilder,
					ignoreSoftDeleteds: ignoreSoftDeleteds,
					orderBuilder: useDefaultOrders ? DefaultOrderBuilder : null,
					includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null,
					cancellationToken: cancellationToken
				);

				// The whole match list is converted in one call.
				return Ok(result.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Parse and provider errors share this error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Query Dtos
		/// </summary>
		/// <param name="query">Query Model</param>
		/// <param name="ignoreSoftDeleteds">Ignores soft deleted by pass filters</param>
		/// <param name="useDefaultOrders">Use Default Orders configured on controller</param>
		/// <param name="useDefaultIncludes">Use Default Includes configured on controller</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A Task List of Dto</returns>
		[HttpGet("Query")]
		public virtual async Task<ActionResult<XQueryResult<TDto>>> Query(
			[FromQuery] XQuery query,
			[FromQuery] bool ignoreSoftDeleteds = true,
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default
		)
		{
			// The query model is bound from the query string, and ordering and includes are opt-in
			// as in GetAll.
			try
			{
				// Fails when the query string cannot bind to XQuery.
				if (!ModelState.IsValid)
					XException.BadRequest.Throw();

				// Normalization against the provider's DataConfiguration runs only when the bound
				// query is null or default; any other query goes to the provider as received.
				if (query.IsNullOrDefault())
					query = query.NormalizeQuery(Provider.DataConfiguration);

				// The provider runs the query and returns an XQueryResult, not a plain list.
				var result = await Provider.QueryAsync(
					query,
					ignoreSoftDeleteds: ignoreSoftDeleteds,
					orderBuilder: useDefaultOrders ? DefaultOrderBuilder : null,
					includeBuilder: useDefaultIncludes ? DefaultIncludeBuilder : null,
					cancellationToken: cancellationToken
				);

				// The whole query result is converted to a dynamic object.
				return Ok(result.ToDynamicObject());
			}
			catch (Exception exc)
			{
				// Uses the shared base error mapping.
				return GetExceptionActionResult(exc);
			}
		}

		/// <summary>
		/// Send Push Action on Dto Hub
		/// </summary>
		/// <param name="action">Push Action</param>
		/// <param name="payLoad">PayLoad Value</param>
		/// <param name="connectionId">Connection Id</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>Task Void</returns>
		[NonAction]
		public virtual async Task SendPush(
			string action,
			string payLoad,
			string connectionId = null,
			CancellationToken cancellationToken = default
		)
		{
			// Marked NonAction, so it is never routed as an endpoint. It has no try/catch, so
			// provider exceptions reach the caller, and a null connectionId is passed through
			// unchanged.
			await Provider.SendPush(
				action,
				payLoad,
				connectionId,
				cancellationToken
			);
		}
	}
}
