/*
 * Exposes a generic REST controller that hands each read, query and write request for one entity
 * type to an injected provider and returns the provider's DTOs. Subclasses fix the entity, DTO,
 * key and hub types and may pass a default ordering and a default include builder. Each request
 * chooses, through its own query flags, whether those defaults reach the provider. Every action
 * follows the same order: check model binding, validate required inputs, call the provider, then
 * wrap the result with ToDynamicObject in Ok. Any exception along that path is caught and turned
 * into a response by GetExceptionActionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using xCommons.Configurations;
using xCommons.Extensions;
using xCommons.Providers;
using xExceptions.Constants;
using xIdentityService.Controllers;
using xIdentityService.Interfaces;
using xModels.Base;
using xModels.Dtos;
using xPushService.Base;
using xPushService.Interfaces;

namespace xPushService.Controllers
{
	/// <summary>
	/// The attribute allows every action here without authentication, yet the owned query and the
	/// three write actions still read caller info through GetUserInfo before they call the
	/// provider.
	/// </summary>
	[AllowAnonymous]
	public abstract class XBaseProvidedController<TEntity, TDto, TKey, THub> : XBaseIdentityApiV1Controller,
		IXBaseProvidedController<TEntity, TDto, TKey, THub>
		where TEntity : XBaseEntity<TKey>
		where TDto : XBaseEntityDto<TKey>
		where THub : XBaseDtoHub<TEntity, TDto, TKey>
	{
		private readonly IXBaseProvided<TEntity, TDto, TKey, THub> provider;
		/// <summary>
		/// May be null when a subclass passes none. It reaches the provider only when a request
		/// sets useDefaultOrders=true; otherwise null is passed in its place.
		/// </summary>
		private readonly Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> defaultOrderBuilder;
		/// <summary>
		/// Handled like the order builder: the provider receives it only when
		/// useDefaultIncludes=true, and null otherwise.
		/// </summary>
		private readonly Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> defaultIncludeBuilder;

		/// <summary>
		/// Subclasses supply the provider and the optional builders, and the shared logger,
		/// configuration, identity and validation services go to the base controller.
		/// </summary>
		protected XBaseProvidedController(
			ILogger<XBaseProvidedController<TEntity, TDto, TKey, THub>> logger,
			XAppConfiguration appConfiguration,
			IXIdentityProvider identityProvider,
			XValidationProvider validationProvider,
			IXBaseProvided<TEntity, TDto, TKey, THub> provider,
			Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> defaultOrderBuilder = null,
			Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> defaultIncludeBuilder = null)
			: base(logger, appConfiguration, identityProvider, validationProvider)
		{
			this.provider = provider;
			this.defaultOrderBuilder = defaultOrderBuilder;
			this.defaultIncludeBuilder = defaultIncludeBuilder;
		}

		/// <summary>
		/// For example, GET {id}?useDefaultIncludes=true gives the provider defaultIncludeBuilder,
		/// while omitting the flag gives it null.
		/// </summary>
		[HttpGet("{id}")]
		public virtual async Task<ActionResult<TDto>> Get(
			[FromRoute] TKey id,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default)
		{
			TDto item = default;

			try
			{
				// A route or query value that fails to bind, such as an id that cannot convert to
				// TKey, invalidates ModelState. The InvalidArgs throw then lands in the catch
				// below and becomes an error response rather than reaching the provider.
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				// Get checks its one argument directly instead of building a validation group as
				// the other actions do.
				ValidationProvider.NotNull(id);

				item = await provider.Get(
					id,
					includeBuilder: !useDefaultIncludes ? null : defaultIncludeBuilder,
					cancellationToken: cancellationToken);

				return Ok(item.ToDynamicObject());
			}
			catch (Exception ex)
			{
				// Validation, binding and provider failures all leave through this one path, so
				// the response shape for errors is decided in GetExceptionActionResult.
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// The two flags are independent. With useDefaultOrders=true and useDefaultIncludes=false,
		/// the provider gets defaultOrderBuilder and a null include builder.
		/// </summary>
		[HttpGet("")]
		public virtual async Task<ActionResult<IEnumerable<TDto>>> GetAll(
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default)
		{
			IEnumerable<TDto> items = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				items = await provider.GetAll(
					orderBuilder: !useDefaultOrders ? null : defaultOrderBuilder,
					includeBuilder: !useDefaultIncludes ? null : defaultIncludeBuilder,
					cancellationToken: cancellationToken);

				return Ok(items.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// The raw route string is turned into a predicate over TEntity by
		/// query.Expression&lt;TEntity&gt;(), and the provider returns a single match.
		/// </summary>
		[HttpGet("Find/One/{query}")]
		public virtual async Task<ActionResult<TDto>> FindOne(
			[FromRoute] string query,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default)
		{
			TDto item = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(query)
					.ValidateGroupAsync();

				// The string is converted only after the null check passes, and any exception from
				// the conversion is caught below like a provider failure.
				item = await provider.FindOne(
					query.Expression<TEntity>(),
					includeBuilder: !useDefaultIncludes ? null : defaultIncludeBuilder,
					cancellationToken: cancellationToken);

				return Ok(item.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// Uses the same string-to-predicate conversion as FindOne, but returns a collection and
		/// also honours the default ordering flag.
		/// </summary>
		[HttpGet("Find/Many/{query}")]
		public virtual async Task<ActionResult<IEnumerable<TDto>>> FindMany(
			[FromRoute] string query,
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default)
		{
			IEnumerable<TDto> items = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(query)
					.ValidateGroupAsync();

				items = await provider.FindMany(
					query.Expression<TEntity>(),
					orderBuilder: !useDefaultOrders ? null : defaultOrderBuilder,
					includeBuilder: !useDefaultIncludes ? null : defaultIncludeBuilder,
					cancellationToken: cancellationToken);

				return Ok(items.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// XQuery is bound from query-string fields. The provider returns an XQueryResult wrapping
		/// the DTOs rather than a bare list.
		/// </summary>
		[HttpGet("Query")]
		public virtual async Task<ActionResult<XQueryResult<TDto>>> Query(
			[FromQuery] XQuery query,
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default)
		{
			XQueryResult<TDto> queryResult = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(query)
					.ValidateGroupAsync();

				queryResult = await provider.Query(
					query,
					orderBuilder: !useDefaultOrders ? null : defaultOrderBuilder,
					includeBuilder: !useDefaultIncludes ? null : defaultIncludeBuilder,
					cancellationToken: cancellationToken);

				return Ok(queryResult.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// Differs from Query only in passing the caller's user info to provider.QueryOwned along
		/// with the query.
		/// </summary>
		[HttpGet("Query/Owned")]
		public virtual async Task<ActionResult<XQueryResult<TDto>>> QueryOwned(
			[FromQuery] XQuery query,
			[FromQuery] bool useDefaultOrders = false,
			[FromQuery] bool useDefaultIncludes = false,
			CancellationToken cancellationToken = default)
		{
			XQueryResult<TDto> queryResult = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(query)
					.ValidateGroupAsync();

				// User info is fetched after validation, so a request rejected by the checks above
				// never reaches this call.
				var userInfo = await GetUserInfo();

				queryResult = await provider.QueryOwned(
					query,
					userInfo,
					orderBuilder: !useDefaultOrders ? null : defaultOrderBuilder,
					includeBuilder: !useDefaultIncludes ? null : defaultIncludeBuilder,
					cancellationToken: cancellationToken);

				return Ok(queryResult.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// Hands the body DTO to the provider together with the caller's user info and a connection
		/// id, and returns the DTO the provider gives back.
		/// </summary>
		[HttpPost("")]
		public virtual async Task<ActionResult<TDto>> Add(
			[FromBody] TDto item,
			CancellationToken cancellationToken = default)
		{
			TDto addedItem = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(item)
					.ValidateGroupAsync();


				var userInfo = await GetUserInfo();
				// The value from GetConnectionId is forwarded unchanged to the provider, as it is
				// in Update and Remove.
				var connectionId = GetConnectionId();

				addedItem = await provider.Add(
					item,
					userInfo,
					connectionId,
					cancellationToken: cancellationToken);

				return Ok(addedItem.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// The route id and the body item are passed separately to the provider, and both must be
		/// non-null before any user lookup.
		/// </summary>
		[HttpPut("{id}")]
		public virtual async Task<ActionResult<TDto>> Update(
			[FromRoute] TKey id,
			[FromBody] TDto item,
			CancellationToken cancellationToken = default)
		{
			TDto updatedItem = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				// Both values are added to one group, so a single ValidateGroupAsync call checks
				// them together.
				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(id)
					.AddNotNull(item)
					.ValidateGroupAsync();

				var userInfo = await GetUserInfo();
				var connectionId = GetConnectionId();

				updatedItem = await provider.Update(
					id,
					item,
					userInfo,
					connectionId,
					cancellationToken: cancellationToken);

				return Ok(updatedItem.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}

		/// <summary>
		/// Returns the DTO the provider reports as removed. Here the cancellation token is passed
		/// by position rather than by name.
		/// </summary>
		[HttpDelete("{id}")]
		public virtual async Task<ActionResult<TDto>> Remove(
			[FromRoute] TKey id,
			CancellationToken cancellationToken = default)
		{
			TDto deletedItem = default;

			try
			{
				if (!ModelState.IsValid)
				{
					XException.InvalidArgs.Throw();
				}

				await ValidationProvider.GroupValidationBuilder()
					.AddNotNull(id)
					.ValidateGroupAsync();

				var userInfo = await GetUserInfo();
				var connectionId = GetConnectionId();

				deletedItem = await provider.Remove(
					id,
					userInfo,
					connectionId,
					cancellationToken);

				return Ok(deletedItem.ToDynamicObject());
			}
			catch (Exception ex)
			{
				return GetExceptionActionResult(ex);
			}
		}
	}
}
