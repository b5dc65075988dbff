/*
 * Derives GraphQL operation names and the endpoint path for one entity from the single and
 * collection names that subclasses supply. An optional configuration provides a fallback base path
 * for the endpoint.
 */
using System;

using xDataService.Configuration;
using xDataService.Interfaces;

using xCommons.Extensions;
using xModels.Base;

namespace xDataService.GraphQL {
	public abstract class XBaseGraphQLTypeHelper<TEntity, TKey> : IXBaseGraphQLTypeHelper<TEntity, TKey> where TEntity : XBaseEntity<TKey> {
		private readonly XDataServiceConfiguration configuration;

		public abstract string GetInQueryCollectionName();
		public abstract string GetInQuerySingleName();
		public abstract string GetGraphQLFindSearchProperty();

		protected XBaseGraphQLTypeHelper(XDataServiceConfiguration configuration = null) {
			this.configuration = configuration;
		}

		/// <summary>
		/// Each operation name is a fixed prefix plus the normalized, capitalized single or
		/// collection name. Find-one and exists use the single name; the others use the collection
		/// name.
		/// </summary>
		public string GetFindOneName() => $"find{GetInQuerySingleName().ToNormalString().Capitalize()}";
		public string GetFindManyName() => $"find{GetInQueryCollectionName().ToNormalString().Capitalize()}";
		public string GetQueryName() => $"query{GetInQueryCollectionName().ToNormalString().Capitalize()}";
		public string GetCountName() => $"count{GetInQueryCollectionName().ToNormalString().Capitalize()}";
		public string GetExistsName() => $"exists{GetInQuerySingleName().ToNormalString().Capitalize()}";

		public string GetGraphQLPath(string baseGraphPath = null) {
			// The base path is chosen in this order: the argument if not null or empty, then the
			// configuration's GraphQLBasePath if both are set, otherwise an empty string.
			baseGraphPath = (baseGraphPath.IsNullOrEmpty()) ? !configuration.IsNull() && !configuration.GraphQLBasePath.IsNullOrEmpty() ? configuration.GraphQLBasePath : "" : baseGraphPath;
			// One trailing slash is dropped, so "/api/" becomes "/api" and the result is "/api/"
			// plus the normalized collection name. An empty base yields just "/" plus that name.
			var formattedGraphPath = baseGraphPath.EndsWith("/") ? baseGraphPath.Substring(0, baseGraphPath.Length - 1) : baseGraphPath;

			return $"{formattedGraphPath}/{GetInQueryCollectionName().ToNormalString()}";
		}
	}
}
