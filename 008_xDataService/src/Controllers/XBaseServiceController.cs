/*
 * Generic CRUD endpoints over a repository service for one entity type, its DTO and its key type;
 * concrete controllers derive from it and supply the repository plus optional default ordering and
 * include builders. Each action follows the same pattern. Write actions first check ModelState,
 * then run ValidationProvider checks, then call the repository inside a try. The result is wrapped
 * with ToDynamicObject in Ok, and any exception from the repository call is turned into a response
 * by GetExceptionActionResult. The default builders are shared, read-only state, passed to the
 * repository only when a request's query flag asks for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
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
	/// Because the attribute sits on the base class, every endpoint below skips authorization
	/// unless a derived controller or action states otherwise.
	/// </summary>
	[AllowAnonymous]
	public abstract class XBaseServiceController<TEntity, TDto, TKey>
		: XBaseApiV1Controller
			, IXBaseServiceController<TEntity, TDto, TKey>
		where TEntity : XBaseEntity<TKey>
		where TDto : XBaseEntityDto<TKey>
	{

		#region Properties

		/// <summary>
		/// Every endpoint delegates its data work here; the controller itself holds no entity
		/// state.
		/// </summary>
		public IXBaseRepositoryService<TEntity, TDto, TKey> RepositoryService { get; }

		/// <summary>
		/// May be null when the derived constructor omits it; then useDefaultOrders=true still
		/// passes null and the repository gets no ordering.
		/// </summary>
		public Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> DefaultOrderBuilder { get; }

		/// <summary>
		/// Also nullable, so useDefaultIncludes only has an effect when a derived controller
		/// supplied this builder.
		/// </summary>
		public Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> DefaultIncludeBuilder { get; }

		#endregion




		#region Constructors

		/// <summary>
		/// The builders are optional so simple entities can pass only the logger, configuration,
		/// validator and repository; they are stored once and never replaced.
		/// </summary>
		protected XBaseServiceController(ILogger<XBaseServiceController<TEntity, TDto, TKey>> logger,
										 XAppConfiguration appConfiguration,
										 XValidationProvider validationProvider,
										 IXBaseRepositoryService<TEntity, TDto, TKey> repositoryService,
										 Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> defaultOrderBuilder = null,
										 Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> defaultIncludeBuilder = null)
			: base(logger, appConfiguration, validationProvider)
		{
			this.RepositoryService = repositoryService;
			this.DefaultOrderBuilder = defaultOrderBuilder;
			this.DefaultIncludeBuilder = defaultIncludeBuilder;
		}

		#endregion




		#region Methods

		[HttpPost]
		public virtual async Task<ActionResult<TDto>> Add([FromBody] TDto item, CancellationToken cancellationToken = default)
		{
			// This check and the validation that follows sit outside the try, so whatever they
			// raise bypasses GetExceptionActionResult and is handled further up the pipeline.
			if (!ModelState.IsValid)
			{
				XException.BadRequest.Throw(null);
			}

			this.ValidationProvider
				.NotNull(item);

			try
			{
				var result = await this.RepositoryService
					.AddAsync(item, true, cancellationToken);

				// The DTO is returned through ToDynamicObject rather than as the typed TDto, so
				// the serialized shape comes from that conversion.
				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				// Catching Exception means any repository failure, including cancellation through
				// cancellationToken, is mapped to a response here instead of propagating.
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpPost("AddOrUpdate")]
		public virtual async Task<ActionResult<TDto>> AddOrUpdate([FromBody] TDto item, CancellationToken cancellationToken = default)
		{
			if (!ModelState.IsValid)
			{
				XException.BadRequest.Throw(null);
			}

			this.ValidationProvider
				.NotNull(item);

			try
			{
				// Whether an insert or an update happens is left to the repository; the controller
				// only forwards the body.
				var result = await this.RepositoryService
					.AddOrUpdateAsync(item, true, cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpPost("AddMany")]
		public virtual async Task<ActionResult> AddMany([FromBody] XBaseRangeRequest<TDto> request, CancellationToken cancellationToken = default)
		{
			if (!ModelState.IsValid)
			{
				XException.BadRequest.Throw(null);
			}

			// The whole request and its Items are checked as one group, so a single
			// ValidateGroupAsync call reports the collected checks together.
			await this.ValidationProvider
				.GroupValidationBuilder()
				.AddNotNull(request)
				.AddNotZeroChilds(request.Items)
				.ValidateGroupAsync();

			try
			{
				await this.RepositoryService
					.AddRangeAsync(request.Items, true, cancellationToken);

				// Only a bare 200 is returned; the added items are not echoed back.
				return Ok();
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpGet("{id}")]
		public virtual async Task<ActionResult<TDto>> Get([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
		{
			// The id is a route value of generic type TKey, so model binding must be able to
			// convert the path segment to TKey before this runs.
			this.ValidationProvider
				.NotNull(id);

			try
			{
				// Soft-deleted rows are skipped by default (ignoreSoftDeleteds=true); a client
				// passes ignoreSoftDeleteds=false to see them.
				var result = await this.RepositoryService
					.GetAsync(id:						id, 
							  ignoreSoftDeleteds:		ignoreSoftDeleteds,
							  includeBuilder:				useDefaultIncludes ? this.DefaultIncludeBuilder : null,
							  cancellationToken:		cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpGet]
		public virtual async Task<ActionResult<IEnumerable<TDto>>> GetAll([FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
		{
			try
			{
				// Example: GET with useDefaultOrders=true and useDefaultIncludes=false passes
				// DefaultOrderBuilder and a null includeBuilder.
				var result = await this.RepositoryService
					.GetAllAsync(ignoreSoftDeleteds:	ignoreSoftDeleteds,
								 orderBuilder:			useDefaultOrders ? this.DefaultOrderBuilder : null,
								 includeBuilder:			useDefaultIncludes ? this.DefaultIncludeBuilder : null,
								 cancellationToken:		cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpGet("FindOne/{query}")]
		public virtual async Task<ActionResult<TDto>> FindOne([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
		{
			try
			{
				// The route string is turned into a predicate over TEntity inside the try, so a
				// query string that fails to convert is reported through GetExceptionActionResult
				// like a repository error.
				var result = await this.RepositoryService
					.FindOneAsync(predicate:          query.Expression<TEntity>(),
							  ignoreSoftDeleteds: ignoreSoftDeleteds,
							  includeBuilder:     useDefaultIncludes ? this.DefaultIncludeBuilder : null,
							  cancellationToken:  cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpGet("FindMany/{query}")]
		public virtual async Task<ActionResult<IEnumerable<TDto>>> FindMany([FromRoute] string query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
		{
			try
			{
				// Same predicate conversion as FindOne, with the default ordering also available
				// because several rows may come back.
				var result = await this.RepositoryService
					.FindManyAsync(predicate: query.Expression<TEntity>(),
								 ignoreSoftDeleteds: ignoreSoftDeleteds,
								 orderBuilder: useDefaultOrders ? this.DefaultOrderBuilder : null,
								 includeBuilder: useDefaultIncludes ? this.DefaultIncludeBuilder : null,
								 cancellationToken: cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpGet("Query")]
		public virtual async Task<ActionResult<XQueryResult<TDto>>> Query([FromQuery] XQuery query, [FromQuery] bool ignoreSoftDeleteds = true, [FromQuery] bool useDefaultOrders = false, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default)
		{
			// XQuery is bound from the query string, so this guard is what separates a missing
			// query from an empty one.
			this.ValidationProvider
				.NotNull(query);

			try
			{
				var result = await this.RepositoryService
					.QueryAsync(query:				query,
								ignoreSoftDeleteds:	ignoreSoftDeleteds,
								orderBuilder:		useDefaultOrders ? this.DefaultOrderBuilder : null,
								includeBuilder:		useDefaultIncludes ? this.DefaultIncludeBuilder : null,
								cancellationToken:	cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpPut("{id}")]
		public virtual async Task<ActionResult<TDto>> Update([FromRoute] TKey id, [FromBody] TDto item, CancellationToken cancellationToken = default)
		{
			if (!ModelState.IsValid)
			{
				XException.BadRequest.Throw(null);
			}

			// Both the route id and the body are required; the id from the route, not any id
			// inside the body, is what gets passed as the key to UpdateAsync.
			await this.ValidationProvider
				.GroupValidationBuilder()
				.AddNotNull(id, item)
				.ValidateGroupAsync();

			try
			{
				var result = await this.RepositoryService
					.UpdateAsync(id, item, true, cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpPost("UpdateMany")]
		public virtual async Task<ActionResult<bool>> UpdateMany([FromBody] XBaseRangeRequest<TDto> request, CancellationToken cancellationToken = default)
		{
			if (!ModelState.IsValid)
			{
				XException.BadRequest.Throw(null);
			}

			// Validation matches AddMany: a null request or unacceptable Items stops the call
			// before the repository is reached.
			await this.ValidationProvider
				.GroupValidationBuilder()
				.AddNotNull(request)
				.AddNotZeroChilds(request.Items)
				.ValidateGroupAsync();

			try
			{
				// The repository's result is returned to the client wrapped the same way as
				// single-item responses.
				var result = await this.RepositoryService
					.UpdateRangeAsync(request.Items, true, cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpGet("{id}/IsExists")]
		public virtual async Task<ActionResult<bool>> IsExists([FromRoute] TKey id, [FromQuery] bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)
		{
			this.ValidationProvider
				.NotNull(id);

			try
			{
				// Soft-deleted rows count as absent by default, so an id removed with
				// softDelete=true reports false unless ignoreSoftDeleteds=false is sent.
				var result = await this.RepositoryService
					.IsExistsAsync(id:						id, 
								   ignoreSoftDeleteds:		ignoreSoftDeleteds,
								   cancellationToken:		cancellationToken);

				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpDelete("{id}")]
		public virtual async Task<ActionResult<TDto>> Remove([FromRoute] TKey id, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default)
		{
			this.ValidationProvider
				.NotNull(id);

			try
			{
				// softDelete defaults to true, so a plain DELETE keeps the row; a client must send
				// softDelete=false for physical removal.
				var result = await this.RepositoryService
					.RemoveAsync(id, softDelete, true, cancellationToken);
				
				return Ok(result.ToDynamicObject());
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		[HttpPost("RemoveMany")]
		public virtual async Task<ActionResult> RemoveMany([FromBody] XBaseRangeRequest<TDto> request, [FromQuery] bool softDelete = true, CancellationToken cancellationToken = default)
		{
			// Unlike the other body-bound write actions, this one goes straight to group
			// validation with no ModelState check first.
			await this.ValidationProvider
				.GroupValidationBuilder()
				.AddNotNull(request)
				.AddNotZeroChilds(request.Items)
				.ValidateGroupAsync();

			try
			{
				// The same softDelete flag is applied to every item in the batch, so one request
				// cannot mix soft and hard deletes.
				await this.RepositoryService
					.RemoveRangeAsync(request.Items, softDelete, true, cancellationToken);

				return Ok();
			}
			catch (Exception e)
			{
				return this.GetExceptionActionResult(e);
			}
		}

		#endregion

	}


}
