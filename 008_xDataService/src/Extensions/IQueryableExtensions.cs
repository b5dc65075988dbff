using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using xCommons.Extensions;
using xDataService.Constants;
using xExceptions.Constants;
using xModels.Base;
using xModels.Dtos;

namespace xDataService.Extensions
{
    /// <summary>
    /// Data service IQueryable static extensions class.
    /// </summary>
    public static class IQueryableExtensions
    {
        /// <summary>
        /// Try to apply a valid filter on IQueryable if any.
        /// Evaluate all properties of type string and use a Contains query
        /// in order to filter IQueryable collection.
        /// </summary>
        /// <typeparam name="T">The type of IQueryable</typeparam>
        /// <typeparam name="TKey">The key type of IEntity</typeparam>
        /// <param name="source">The current IQueryable</param>
        /// <param name="filter">A valid filter to apply</param>
        /// <returns>Filtered IQueryable<T></returns>
        public static async Task<IQueryable<T>> ApplyFilterAsync<T, TKey>(this IQueryable<T> source, string filter) where T : XBaseEntity<TKey>
        {
            Expression<Func<T, bool>> exp = null;
            // A null or empty filter returns the source unchanged and still deferred; only a
            // non-empty filter triggers the in-memory pass below.
            if (!filter.IsNullOrEmpty())
            {
                exp = (r) => r.PropValuesContains(filter);
                // The expression is compiled and run as a delegate, so PropValuesContains never
                // has to be translated by the query provider.
                var predicate = exp.Compile();
                var asyncSource = source.AsAsyncEnumerable();
                var filtered = new List<T>();
                // Every row of the source is streamed from the provider before filtering, so the
                // cost grows with the whole source, not with the result.
                await foreach (var item in asyncSource)
                {
                    if (predicate(item))
                    {
                        filtered.Add(item);
                    }
                }

                // The returned IQueryable wraps a List, so any later Where, OrderBy or paging runs
                // in memory rather than in the database.
                source = filtered.AsQueryable();
            }
            return source;
        }

        /// <summary>
        /// Try to apply a valid filter on IEnumerable if any.
        /// Evaluate all properties of type string and use a Contains query
        /// in order to filter IQueryable collection.
        /// </summary>
        /// <typeparam name="T">The type of IQueryable</typeparam>
        /// <typeparam name="TKey">The key type of IEntity</typeparam>
        /// <param name="source">The current IQueryable</param>
        /// <param name="filter">A valid filter to apply</param>
        /// <returns>Filtered IEnumerable<T></returns>
        public static async Task<IEnumerable<T>> ApplyFilterAsync<T, TKey>(this IEnumerable<T> source, string filter) where T : XBaseEntity<TKey>
        {
            Expression<Func<T, bool>> exp = null;
            // Same rule as the IQueryable overload; nothing here is awaited, so the returned task
            // is already complete.
            if (!filter.IsNullOrEmpty())
            {
                exp = (r) => r.PropValuesContains(filter);
                var predicate = exp.Compile();
                var sourceQuery = source.AsQueryable();
                var filtered = new List<T>();
                foreach (var item in sourceQuery)
                {
                    if (predicate(item))
                    {
                        filtered.Add(item);
                    }
                }

                // The source is enumerated exactly once here, and callers get the materialized
                // list.
                source = filtered;
            }
            return source;
        }

        /// <summary>
        /// Try to apply a valid filter on IEnumerable if any.
        /// Evaluate all properties of type string and use a Contains query
        /// in order to filter IQueryable collection.
        /// </summary>
        /// <typeparam name="T">The type of IQueryable</typeparam>
        /// <typeparam name="TKey">The key type of IEntity</typeparam>
        /// <param name="source">The current IQueryable</param>
        /// <param name="filter">A valid filter to apply</param>
        /// <returns>Filtered IEnumerable<T></returns>
        public static IEnumerable<T> ApplyFilter<T>(this IEnumerable<T> source, string filter) where T : class
        {
            // Unlike the async overloads, there is no empty-filter shortcut, and the Where runs
            // only when the caller enumerates.
            return source.Where((r) => r.PropValuesContains(filter));
        }

        /// <summary>
        /// Useful method to pass dynamically sortBy column to apply over ordering.
        /// </summary>
        /// <typeparam name="TSource">Entity to query</typeparam>
        /// <param name="query">IQueryable<T></param>
        /// <param name="propertyName">Column propertyName</param>
        /// <returns>Ordered IQueryable<TSource></returns>
        public static IOrderedQueryable<TSource> OrderBy<TSource>(this IQueryable<TSource> query, string propertyName)
        {
            var type = typeof(TSource);
            // Type.GetProperty(string) matches case-sensitively, so propertyName must match the
            // property's exact spelling.
            var property = type.GetProperty(propertyName);
            if (property.IsNull())
            {
                ExceptionExtensions.Throw(XException.InvalidArgs);
            }
            // The key selector is built as x => x.Property with the property's own type, not boxed
            // to object, so a provider such as EF Core can translate it to ORDER BY.
            var parameter = Expression.Parameter(type, "x");
            var propertyAccess = Expression.Property(parameter, propertyName);
            var orderByExpression = Expression.Lambda(propertyAccess, parameter);
            var queryableType = typeof(Queryable);
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            // Queryable has two generic OrderBy methods; the two-parameter one is the overload
            // without an IComparer. Single throws if that count ever differs.
            MethodInfo orderByMethod = queryableType.GetMethods().Where(m => m.Name == "OrderBy" && m.IsGenericMethodDefinition)
                .Where(m =>
                {
                    var parameters = m.GetParameters().ToList();
                    return parameters.Count() == 2; // OrderBy has 2 parameters.
                }).Single();
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            // Type arguments follow OrderBy<TSource, TKey>; for example, a DateTime property gives
            // OrderBy<TSource, DateTime>.
            MethodInfo orderByGeneric = orderByMethod.MakeGenericMethod(type, property.PropertyType);
            // Queryable.OrderBy is static, so the first Invoke argument is not used as a target.
            var result = (IOrderedQueryable<TSource>)orderByGeneric.Invoke(orderByGeneric, new object[] { query, orderByExpression })!;
            return result;
        }

        /// <summary>
        /// Useful method to pass dynamically sortBy column to apply over ordering.
        /// </summary>
        /// <typeparam name="TSource">Model to query</typeparam>
        /// <param name="query">IEnumerable<T></param>
        /// <param name="propertyName">Column propertyName</param>
        /// <returns>Ordered IEnumerable<TSource></returns>
        public static IOrderedEnumerable<TSource> OrderBy<TSource>(this IEnumerable<TSource> query, string propertyName)
        {
            Type type = typeof(TSource);
            PropertyInfo property = type.GetProperty(propertyName)!;
            if (property.IsNull())
            {
                ExceptionExtensions.Throw(XException.InvalidArgs);
            }
            // Keys are read by reflection for each element and boxed to object, so the values must
            // be comparable through the default comparer.
            return query.OrderBy(x => property.GetValue(x, null));
        }

        /// <summary>
        /// Useful method to pass dynamically sortBy column to apply over ordering.
        /// </summary>
        /// <typeparam name="TSource">Entity to query</typeparam>
        /// <param name="query">IQueryable<T></param>
        /// <param name="propertyName">Column propertyName</param>
        /// <returns>Ordered IQueryable<TSource></returns>
        public static IOrderedQueryable<TSource> OrderByDescending<TSource>(this IQueryable<TSource> query, string propertyName)
        {
            var type = typeof(TSource);
            var property = type.GetProperty(propertyName);
            if (property.IsNull())
            {
                ExceptionExtensions.Throw(XException.InvalidArgs);
            }
            var parameter = Expression.Parameter(type, "x");
            var propertyAccess = Expression.Property(parameter, propertyName);
            var orderByExpression = Expression.Lambda(propertyAccess, parameter);
            var queryableType = typeof(Queryable);
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            // This mirrors OrderBy above; the same two-parameter test picks OrderByDescending
            // without an IComparer.
            MethodInfo orderByMethod = queryableType.GetMethods().Where(m => m.Name == "OrderByDescending" && m.IsGenericMethodDefinition)
                .Where(m =>
                {
                    var parameters = m.GetParameters().ToList();
                    return parameters.Count() == 2; // OrderBy has 2 parameters.
                }).Single();
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            MethodInfo orderByGeneric = orderByMethod.MakeGenericMethod(type, property.PropertyType);
            var result = (IOrderedQueryable<TSource>)orderByGeneric.Invoke(orderByGeneric, new object[] { query, orderByExpression })!;
            return result;
        }

        /// <summary>
        /// Useful method to pass dynamically sortBy column to apply over ordering.
        /// </summary>
        /// <typeparam name="TSource">Model to query</typeparam>
        /// <param name="query">IEnumerable<T></param>
        /// <param name="propertyName">Column propertyName</param>
        /// <returns>Ordered IEnumerable<TSource></returns>
        public static IOrderedEnumerable<TSource> OrderByDescending<TSource>(this IEnumerable<TSource> query, string propertyName)
        {
            Type type = typeof(TSource);
            PropertyInfo property = type.GetProperty(propertyName)!;
            if (property.IsNull())
            {
                ExceptionExtensions.Throw(XException.InvalidArgs);
            }
            return query.OrderByDescending(x => property.GetValue(x, null));
        }

        /// <summary>
        /// Try to apply sort by over IQueryable.
        /// </summary>
        /// <typeparam name="T">The type of IQueryable</typeparam>
        /// <typeparam name="TKey">The key type of IEntity</typeparam>
        /// <param name="source">The current IQueryable</param>
        /// <param name="sortBy">Sort by propertyType to sort</param>
        /// <param name="isAscending">Is ascending order or descending</param>
        /// <param name="columnsMap">If not null use the custom columnsMap</param>
        /// <returns></returns>
        public static IQueryable<T> ApplySorting<T, TKey>(this IQueryable<T> source,
            string sortBy, bool isAscending,
            IDictionary<string, Expression<Func<T, object>>>? columnsMap = default) where T : XBaseEntity<TKey>
        {
            if (columnsMap == default)
            {
                // With no map supplied, the default map comes from the first element, which is
                // null for an empty source. On an IQueryable, FirstOrDefault runs its own query.
                columnsMap = EntityExtensions.GetDefaultColumnsMap(source.FirstOrDefault());
                if (columnsMap == default)
                {
                    // Without a map there is nothing to check sortBy against, so the source is
                    // returned unsorted.
                    return source;
                }
            }
            // Both sides go through ToNormalString, so sortBy need not match the key's exact
            // spelling. Only the map's keys are read, and the matched key is the property name
            // passed to OrderBy, so keys must be property names of T.
            string propertyName = columnsMap.Keys.FirstOrDefault(p => p.ToNormalString() == sortBy.ToNormalString())!;
            if (propertyName.IsNullOrEmpty())
            {
                // An unknown sort column is ignored, not rejected.
                return source;
            }
            IOrderedQueryable<T> sortedList;
            if (isAscending)
            {
                sortedList = source.OrderBy(propertyName);
            }
            else
            {
                sortedList = source.OrderByDescending(propertyName);
            }
            return sortedList;
        }

        /// <summary>
        /// Try to apply sort by over IEnumerable.
        /// </summary>
        /// <typeparam name="T">The type of IQueryable</typeparam>
        /// <typeparam name="TKey">The key type of IEntity</typeparam>
        /// <param name="source">The current IQueryable</param>
        /// <param name="sortBy">Sort by propertyType to sort</param>
        /// <param name="isAscending">Is ascending order or descending</param>
        /// <param name="columnsMap">If not null use the custom columnsMap</param>
        /// <returns></returns>
        public static IEnumerable<T> ApplySorting<T, TKey>(this IEnumerable<T> source,
            string sortBy, bool isAscending,
            IDictionary<string, Expression<Func<T, object>>>? columnsMap = default) where T : XBaseEntity<TKey>
        {
            if (columnsMap == default)
            {
                // The source must be re-enumerable: FirstOrDefault enumerates it once here, and
                // sorting enumerates it again.
                columnsMap = EntityExtensions.GetDefaultColumnsMap(source.FirstOrDefault());
                if (columnsMap == default)
                {
                    return source;
                }
            }
            string propertyName = columnsMap.Keys.FirstOrDefault(p => p.ToNormalString() == sortBy.ToNormalString())!;
            if (propertyName.IsNullOrEmpty())
            {
                return source;
            }
            IOrderedEnumerable<T> sortedList;
            if (isAscending)
            {
                sortedList = source.OrderBy(propertyName);
            }
            else
            {
                sortedList = source.OrderByDescending(propertyName);
            }
            return sortedList;
        }

        /// <summary>
        /// Try to apply sort by over IEnumerable.
        /// </summary>
        /// <typeparam name="T">The type of IQueryable</typeparam>
        /// <param name="source">The current IQueryable</param>
        /// <param name="sortBy">Sort by propertyType to sort</param>
        /// <param name="isAscending">Is ascending order or descending</param>
        /// <param name="columnsMap">If not null use the custom columnsMap</param>
        /// <returns></returns>
        public static IEnumerable<T> ApplySorting<T>(this IEnumerable<T> source,
            string sortBy, bool isAscending,
            IDictionary<string, Expression<Func<T, object>>>? columnsMap = default) where T : class
        {
            if (columnsMap == default)
            {
                // Same lookup as the keyed overload; here T only has to be a class.
                columnsMap = EntityExtensions.GetDefaultColumnsMap(source.FirstOrDefault());
                if (columnsMap == default)
                {
                    return source;
                }
            }
            string propertyName = columnsMap.Keys.FirstOrDefault(p => p.ToNormalString() == sortBy.ToNormalString())!;
            if (propertyName.IsNullOrEmpty())
            {
                return source;
            }
            IOrderedEnumerable<T> sortedList;
            if (isAscending)
            {
                sortedList = source.OrderBy(propertyName);
            }
            else
            {
                sortedList = source.OrderByDescending(propertyName);
            }
            return sortedList;
        }

        /// <summary>
        /// Apply the current paging parameters.
        /// If page or pageSize are null set with default value.
        /// If page or pageSize are less or equal zero set with default value.
        /// If pageSize are greater than max zero set with default value.
        /// </summary>
        /// <param name="source">A current collection</param>
        /// <param name="page">(Optional) Current page</param>
        /// <param name="pageSize">(Optional) Current page size</param>
        /// <returns>List<T> paginated</returns>
        public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> source,
            int? page, int? pageSize)
        {
            // Pages are 1-based; a missing page or one below 1 is treated as the first page.
            if (page == null || page <= 0)
            {
                page = 1;
            }
            // An out-of-range size falls back to the default, not to the maximum:
            // MAX_AVAILABLE_PAGE_SIZE + 1 gets DEFAULT_PAGE_SIZE.
            if (pageSize == null || pageSize <= 0 || pageSize > XDataServiceConstants.MAX_AVAILABLE_PAGE_SIZE)
            {
                pageSize = XDataServiceConstants.DEFAULT_PAGE_SIZE;
            }
            // Set Page and PageSize for proper queries navigation
#pragma warning disable CS8629 // Nullable value type may be null.
            return source
                .Skip(((int)page - 1) * (int)pageSize)
                .Take((int)pageSize);
#pragma warning restore CS8629 // Nullable value type may be null.
        }

        /// <summary>
        /// Apply the current paging parameters.
        /// If page or pageSize are null set with default value.
        /// If page or pageSize are less or equal zero set with default value.
        /// If pageSize are greater than max zero set with default value.
        /// </summary>
        /// <param name="source">A current collection</param>
        /// <param name="page">(Optional) Current page</param>
        /// <param name="pageSize">(Optional) Current page size</param>
        /// <returns>List<T> paginated</returns>
        public static IEnumerable<T> ApplyPaging<T>(this IEnumerable<T> source,
            int? page, int? pageSize)
        {
            if (page == null || page <= 0)
            {
                page = 1;
            }
            // Same rules as the IQueryable overload; page 3 with size 20 skips 40 items and takes
            // 20.
            if (pageSize == null || pageSize <= 0 || pageSize > XDataServiceConstants.MAX_AVAILABLE_PAGE_SIZE)
            {
                pageSize = XDataServiceConstants.DEFAULT_PAGE_SIZE;
            }
            // Set Page and PageSize for proper queries navigation
#pragma warning disable CS8629 // Nullable value type may be null.
            return source
                .Skip(((int)page - 1) * (int)pageSize)
                .Take((int)pageSize);
#pragma warning restore CS8629 // Nullable value type may be null.
        }

        /// <summary>
        /// Try to count total pages avaliable.
        /// </summary>
        /// <param name="source">Current IQuery</param>
        /// <param name="totalItems">TotalItem for current query</param>
        /// <returns>Total page avaliable</returns>
        public static int CountPages(this XQuery source, int totalItems)
        {
            // Ceiling division: 45 items at page size 20 give 45 / 20 = 2 full pages, plus 1 for
            // the remaining 5, so 3.
            int totalPages = default;
            // Returns 0 for a null query, a page size of 0 or less, or no items; the page size
            // check also keeps the division off zero.
            if (!source.IsNull() && source.PageSize > default(int) && totalItems > default(int))
            {
                totalPages = totalItems / source.PageSize;
                if ((totalItems % source.PageSize) > default(int))
                {
                    totalPages++;
                }
            }
            return totalPages;
        }

        /// <summary>
        /// Try to normalize X model query with X page configuration.
        /// </summary>
        /// <param name="source">A current XQuery</param>
        /// <returns>Normalized XQuery</returns>
        public static XQuery NormalizeQuery(this XQuery source, Configuration.XDataServiceConfiguration configuration)
        {
            // A null query is replaced with a new XQuery, so the caller always gets an instance
            // back.
            if (source.IsNull())
            {
                source = new XQuery();
            }
            // Set Min PageSize Avaliable
            if (source!.PageSize < configuration.PagingConfiguration.MinAvailablePageSize)
            {
                source!.PageSize = configuration.PagingConfiguration.MinAvailablePageSize;
            }
            // Min is applied before Max, so if the configured minimum exceeds the maximum, the
            // page size ends at the maximum. For example, with Min 5 and Max 100, 0 becomes 5 and
            // 500 becomes 100. Page is left as it is.
            if (source!.PageSize > configuration.PagingConfiguration.MaxAvailablePageSize)
            {
                source!.PageSize = configuration.PagingConfiguration.MaxAvailablePageSize;
            }
            return source;
        }
    }
}
