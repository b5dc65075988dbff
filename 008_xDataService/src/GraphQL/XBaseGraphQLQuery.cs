/*
 * Exposes one entity type's repository reads as GraphQL query fields. The constructor registers
 * seven async fields, taking each name from the helper and binding each to a private resolver.
 * Each resolver reads its arguments from the resolve context and awaits a repository call. Most
 * resolvers forward the ignore-soft-deleted argument. The two find fields instead build a
 * predicate that always excludes deleted entities. Entity results pass through ToDynamicObject,
 * while count and exists return the repository value directly.
 */
using GraphQL;
using GraphQL.Types;
using GraphQL.Types.Relay;
using GraphQL.Types.Relay.DataObjects;
using MongoDB.Bson;
using MongoDB.Driver.Linq;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using xCommons.Extensions;
using xDataService;
using xDataService.Configuration;
using xDataService.Constants;
using xDataService.Extensions;
using xDataService.Interfaces;
using xDataService.Models;
using xModels.Base;
using xModels.Extensions;

namespace xDataService.GraphQL
{
    public abstract class XBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey> : ObjectGraphType, IXBaseGraphQLQuery<TEntity, TKey, TGraph, TGraphKey>
    where TEntity : XBaseEntity<TKey>
    where TGraph : IGraphType
    where TGraphKey : IGraphType
    {
        protected readonly XDataServiceConfiguration configuration;
        protected readonly IXBaseRepository<TEntity, TKey> repository;
        protected readonly IXBaseGraphQLTypeHelper<TEntity, TKey> helper;
        public XBaseGraphQLQuery(XDataServiceConfiguration configuration, IXBaseRepository<TEntity, TKey> repository, IXBaseGraphQLTypeHelper<TEntity, TKey> helper)
        {
            this.repository = repository;
            this.helper = helper;
            // The GraphQL type name is the concrete subclass's runtime name, so each derived query
            // type registers under its own name.
            Name = GetType().Name;
            this.configuration = configuration;
            // The id argument is declared with the GraphQL key type TGraphKey, but GetSingleAsync
            // reads it back as the entity key type TKey, so the two must be compatible.
            FieldAsync<TGraph>(helper.GetInQuerySingleName()
                , null
                , new QueryArguments(XGraphQLHelper.GetIdArgument<TGraphKey>(), XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => GetSingleAsync(context));
            FieldAsync<ListGraphType<TGraph>>(helper.GetInQueryCollectionName()
                , null
                , new QueryArguments(XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => GetCollectionAsync(context));
            FieldAsync<TGraph>(helper.GetFindOneName()
                , null
                , new QueryArguments(XGraphQLHelper.SearchQueryArgument, XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => FindSingleAsync(context));
            FieldAsync<ListGraphType<TGraph>>(helper.GetFindManyName()
                , null
                , new QueryArguments(XGraphQLHelper.SearchQueryArgument, XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => FindManyAsync(context));
            // Unlike the other fields, this returns a result wrapper typed over both the entity
            // and its graph type instead of the bare graph type.
            FieldAsync<XGraphQueryResult<TEntity, TGraph>>(helper.GetQueryName()
                , null
                , new QueryArguments(XGraphQLHelper.QueryArgument, XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => QueryAsync(context));
            FieldAsync<IntGraphType>(helper.GetCountName()
                , null
                , new QueryArguments(XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => CountAsync(context));
            FieldAsync<BooleanGraphType>(helper.GetExistsName()
                , null
                , new QueryArguments(XGraphQLHelper.GetIdArgument<TGraphKey>(), XGraphQLHelper.IgnoreSoftDeletedArgument)
                , context => IsExistsAsync(context));
        }

        private async Task<object> GetSingleAsync(IResolveFieldContext<object> context)
        {
            return await repository.GetAsync(context.GetIdArgument<TKey>()
                , context.GetIgnoreSoftDeletedArgument()).ToDynamicObject();
        }
        private async Task<object> GetCollectionAsync(IResolveFieldContext<object> context)
        {
            return await repository.GetAllAsync(context.GetIgnoreSoftDeletedArgument(), null, null).ToDynamicObject();
        }
        private async Task<object> FindSingleAsync(IResolveFieldContext<object> context)
        {
            string searchQuery = context.GetSearchQueryArgument();
            // A null, empty or whitespace search returns null before the repository is reached, so
            // no predicate is built for blank input.
            if (searchQuery.IsNullEmptyOrWhiteSpace())
            {
                return null;
            }
            return await repository.FindOneAsync(GetSearchPredicate(searchQuery)).ToDynamicObject();
        }
        private async Task<object> FindManyAsync(IResolveFieldContext<object> context)
        {
            string searchQuery = context.GetSearchQueryArgument();
            // Blank input makes this list field resolve to null rather than an empty list, which
            // clients must handle.
            if (searchQuery.IsNullEmptyOrWhiteSpace())
            {
                return null;
            }
            return await repository.FindManyAsync(GetSearchPredicate(searchQuery)).ToDynamicObject();
        }
        /// <summary>
        /// entity => !entity.Deleted &amp;&amp; entity.[search property] == searchQuery, built as an
        /// expression tree that EF Core and the MongoDB driver can translate. The helper's property
        /// name must name a public string property, or building the predicate throws.
        /// </summary>
        private Expression<Func<TEntity, bool>> GetSearchPredicate(string searchQuery)
        {
            Expression<Func<TEntity, bool>> notDeleted = entity => !entity.Deleted;
            // Wrapping the captured searchQuery in a lambda and using its body makes the
            // comparison operand a member access on the captured variable rather than an inline
            // constant.
            Expression<Func<string>> value = () => searchQuery;
            // The property access reuses notDeleted's own parameter, so both sides of the AndAlso
            // refer to the same entity; a fresh ParameterExpression would leave the final lambda
            // with an unbound parameter.
            var property = Expression.Property(notDeleted.Parameters[0], this.helper.GetGraphQLFindSearchProperty());
            // Only the entity filter comes from the helper's property name; the Deleted check is
            // fixed here, so find fields ignore the ignore-soft-deleted argument they declare.
            return Expression.Lambda<Func<TEntity, bool>>(Expression.AndAlso(notDeleted.Body, Expression.Equal(property, value.Body)), notDeleted.Parameters);
        }
        private async Task<object> QueryAsync(IResolveFieldContext<object> context)
        {
            return await repository.QueryAsync(context.GetQueryArgument()
                , context.GetIgnoreSoftDeletedArgument()).ToDynamicObject();
        }
        private async Task<object> CountAsync(IResolveFieldContext<object> context)
        {
            // The count is awaited and returned boxed, with no ToDynamicObject conversion, to
            // match the IntGraphType field.
            return await repository.CountAsync(context.GetIgnoreSoftDeletedArgument());
        }
        private async Task<object> IsExistsAsync(IResolveFieldContext<object> context)
        {
            // Exists reads the same id and soft-delete arguments as GetSingleAsync but returns the
            // repository's boolean as is.
            return await repository.IsExistsAsync(context.GetIdArgument<TKey>(), context.GetIgnoreSoftDeletedArgument());
        }
    }
}
