/*
 * Declares an asynchronous store contract for DTOs keyed by TKey. It covers reads by key, by
 * predicate or in full, single and batch writes, and existence and count checks. Predicates are
 * expression trees rather than delegates, so an implementation can inspect or translate them.
 * Batch add, remove and update take an XBaseRangeRequest instead of a plain list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using xModels.Base;

namespace xModels.Interfaces
{
    public interface IXBaseStore<T, TKey> where T : XBaseStorableDto<TKey>
    {
        Task<IEnumerable<T>> GetAll();
        Task<T> Get(TKey key);
        Task<IEnumerable<T>> FindMany(Expression<Func<T, bool>> condition);
        Task<T> FindOne(Expression<Func<T, bool>> condition);

        Task<bool> Add(T item);
        Task<bool> AddMany(XBaseRangeRequest<T> items);

        Task<bool> Remove(T item);
        Task<bool> RemoveByKey(TKey key);
        Task<bool> RemoveMany(XBaseRangeRequest<T> items);

        /// <summary>
        /// Unlike the other writes, Update returns a T rather than a bool. Each filtering argument
        /// is optional and defaults to null or false.
        /// </summary>
        Task<T> Update(
            T item, 
            ICollection<string> propertyWhiteList = null,
            ICollection<string> propertyBlackList = null,
            ICollection<KeyValuePair<string, Func<T, object>>> propertyValueProviders = null,
            bool updateWithNullOrEmptyValues = false
            );

        Task<bool> UpdateMany(
            XBaseRangeRequest<T> items, 
            ICollection<string> propertyWhiteList = null,
            ICollection<string> propertyBlackList = null,
            ICollection<KeyValuePair<string, Func<T, object>>> propertyValueProviders = null,
            bool updateWithNullOrEmptyValues = false
        );

        Task<bool> IsExists(Expression<Func<T, bool>> condition);
        Task<bool> IsExistsByKey(TKey key);
        Task<int> Count();
    }
}
