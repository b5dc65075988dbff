/*
 * Declares the HTTP surface of a controller over a DTO hub: GET endpoints for single items, lists,
 * string finds and XQuery queries, plus POST, PUT and DELETE for writes. The useDefaultOrders and
 * useDefaultIncludes flags default to false, so callers opt in to any default ordering or
 * includes.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using xModels.Dtos;
using xPushService.Base;

namespace xPushService.Interfaces
{
	public interface IXBaseProvidedController<TEntity, TDto, TKey, THub>
		where TEntity : xModels.Base.XBaseEntity<TKey>
		where TDto : xModels.Base.XBaseEntityDto<TKey>
		where THub : XBaseDtoHub<TEntity, TDto, TKey>
	{
		#region [ -------------------- CRUD Operations -------------------- ]

		/// <summary>
		/// The route template binds {id} from the path as TKey.
		/// </summary>
		[HttpGet("{id}")]
		Task<ActionResult<TDto>> Get([FromRoute] TKey id, [FromQuery] bool useDefaultIncludes = false, CancellationToken cancellationToken = default);
		[HttpGet]
		Task<ActionResult<IEnumerable<TDto>>> GetAll([FromQuery] bool useDefaultOrders = false,
												[FromQuery] bool useDefaultIncludes = false,
												CancellationToken cancellationToken = default);

		#endregion

		#region [ -------------------- Read Operations -------------------- ]

		/// <summary>
		/// The find endpoints take query as a plain string from the query string, while Query below
		/// binds a structured XQuery.
		/// </summary>
		[HttpGet("Find/One")]
		Task<ActionResult<TDto>> FindOne([FromQuery] string query,
									[FromQuery] bool useDefaultIncludes = false,
									CancellationToken cancellationToken = default);
		[HttpGet("Find/Many")]
		Task<ActionResult<IEnumerable<TDto>>> FindMany([FromQuery] string query,
												[FromQuery] bool useDefaultOrders = false,
												[FromQuery] bool useDefaultIncludes = false,
												CancellationToken cancellationToken = default);

		[HttpGet("Query")]
		Task<ActionResult<XQueryResult<TDto>>> Query([FromQuery] XQuery query, 
												[FromQuery] bool useDefaultOrders = false, 
												[FromQuery] bool useDefaultIncludes = false, 
												CancellationToken cancellationToken = default);

		/// <summary>
		/// Shares Query's parameters; the Owned route segment is the only difference in the
		/// declared signature.
		/// </summary>
		[HttpGet("Query/Owned")]
		Task<ActionResult<XQueryResult<TDto>>> QueryOwned([FromQuery] XQuery query,
												[FromQuery] bool useDefaultOrders = false, 
												[FromQuery] bool useDefaultIncludes = false, 
												CancellationToken cancellationToken = default);
		#endregion

		#region [ -------------------- Write Operations -------------------- ]

		[HttpPost]
		Task<ActionResult<TDto>> Add([FromBody] TDto item, CancellationToken cancellationToken = default);

		[HttpPut("{id}")]
		Task<ActionResult<TDto>> Update([FromRoute] TKey id, [FromBody] TDto item, CancellationToken cancellationToken = default);

		/// <summary>
		/// Takes no softDelete flag, so the removal mode is left to the implementation.
		/// </summary>
		[HttpDelete("{id}")]
		Task<ActionResult<TDto>> Remove([FromRoute] TKey id, CancellationToken cancellationToken = default);

		#endregion
	}
}
