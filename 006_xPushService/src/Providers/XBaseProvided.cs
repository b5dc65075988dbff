/*
 * Abstract base that exposes CRUD and query operations over an IXBaseDtoProvider and adds role and
 * ownership checks around them. Reads pass straight through to the provider. HasPermision grants
 * access from the role list given at construction. QueryOwned, Update and Remove fall back to
 * ownership, which a subclass decides through the two abstract IsOwned overloads. Update and
 * Remove load the stored item first and check it against the caller before calling the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Query;
using xCommons.Extensions;
using xModels.Base;
using xModels.Dtos;
using xPushService.Base;
using xPushService.Interfaces;
using xIdentityModels.Models;
using xIdentityModels.Extensions;
using static xExceptions.Constants.XException;

namespace xPushService.Providers
{
    public abstract class XBaseProvided<TEntity, TDto, TKey, THub>
        : IXBaseProvided<TEntity, TDto, TKey, THub>
        where TEntity : XBaseEntity<TKey>
        where TDto : XBaseEntityDto<TKey>
        where THub : XBaseDtoHub<TEntity, TDto, TKey>
    {
        /// <summary>
        /// A null or empty role list means there is no role restriction; see HasPermision.
        /// </summary>
        private readonly string[] permittedRoles;
        private readonly IXBaseDtoProvider<TEntity, TDto, TKey, THub> provider;

        protected XBaseProvided(
            IXBaseDtoProvider<TEntity, TDto, TKey, THub> provider
            , string[] permittedRoles = null)
        {
            this.provider = provider;
            this.permittedRoles = permittedRoles;
        }

        /// <summary>
        /// Access is open when no roles are configured; otherwise the user must pass
        /// IsNullOrDefault and HasAccess must accept the roles. With roles {"admin"} and a null
        /// userInfo the result is false, and with null roles it is true for any caller, including
        /// null.
        /// </summary>
        public bool HasPermision(XUserClaimsInfoDto userInfo)
        {
            var hasPermission = !permittedRoles.HasChild() ||
                (!userInfo.IsNullOrDefault() 
                && userInfo.HasAccess(permittedRoles));

            return hasPermission;
        }

        /// <summary>
        /// Update and Remove use Get to load the stored item, so overriding Get changes what their
        /// ownership check sees.
        /// </summary>
        public virtual async Task<TDto> Get(TKey id, Func<IQueryable<TEntity>
            , IIncludableQueryable<TEntity, object>> includeBuilder = null
            , CancellationToken cancellationToken = default)
        {
            var result = await provider.GetAsync(id, true, includeBuilder, cancellationToken);

            return result;
        }

        public virtual async Task<IEnumerable<TDto>> GetAll(Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null
            , CancellationToken cancellationToken = default)
        {
            var result = await provider.GetAllAsync(true, orderBuilder, includeBuilder, cancellationToken);

            return result;
        }

        public virtual async Task<TDto> FindOne(Expression<Func<TEntity, bool>> predicate, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null
            , CancellationToken cancellationToken = default)
        {
            var result = await provider.FindOneAsync(predicate, true, includeBuilder, cancellationToken);

            return result;
        }

        public virtual async Task<IEnumerable<TDto>> FindMany(Expression<Func<TEntity, bool>> predicate
            , Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null
            , Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null
            , CancellationToken cancellationToken = default)
        {
            var result = await provider.FindManyAsync(predicate, true, orderBuilder, includeBuilder, cancellationToken);

            return result;
        }

        public virtual async Task<XQueryResult<TDto>> Query(XQuery query, Expression<Func<TEntity, bool>> predicate = null
            , Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null
            , Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null
            , CancellationToken cancellationToken = default)
        {
            var result = await provider.QueryAsync(
                query,
                true,
                predicate,
                orderBuilder, includeBuilder
                , cancellationToken);

            return result;
        }

        public virtual async Task<XQueryResult<TDto>> QueryOwned(
            XQuery query,
            XUserClaimsInfoDto userInfo = null,
            Expression<Func<TEntity, bool>> predicate = null,
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBuilder = null,
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includeBuilder = null, CancellationToken cancellationToken = default)
        {
            // A caller with permission queries with the predicate unchanged, which may be null;
            // only callers without permission are narrowed to owned entities.
            var hasPermission = this.HasPermision(userInfo);

            Expression<Func<TEntity, bool>> fixedPredicate = predicate;

            if (!hasPermission)
            {
                if (predicate == null)
                {
                    fixedPredicate = entity => IsOwned(entity, userInfo);
                }
                else
                {
                    // The caller's expression tree is compiled to a delegate so it can be joined
                    // with the entity overload of IsOwned in one lambda. The new predicate's body
                    // calls that delegate and IsOwned instead of holding the original expression.
                    var predicateFnc = predicate.Compile();

                    fixedPredicate = entity => IsOwned(entity, userInfo) && predicateFnc(entity);
                }
            }

            // The call goes through this class's virtual Query, so a subclass override of Query
            // also applies here.
            var result = await Query(query, fixedPredicate, orderBuilder, includeBuilder, cancellationToken);

            return result;
        }

        public virtual async Task<TDto> Add(TDto item, XUserClaimsInfoDto userInfo = null, string connectionId = null, CancellationToken cancellationToken = default)
        {
            var result = await provider.AddAsync(item, true, connectionId, cancellationToken);

            return result;
        }

        public virtual async Task<TDto> Update(TKey id, TDto item, XUserClaimsInfoDto userInfo = null, string connectionId = null, CancellationToken cancellationToken = default)
        {
            // Ownership is judged on the stored item loaded by id, not on the incoming item, so
            // the payload's field values do not affect the check. IsOwned runs first, and
            // HasPermision runs only when IsOwned returns false.
            var storedItem = await Get(id, null, cancellationToken);

            var hasPermission = IsOwned(storedItem, userInfo) || HasPermision(userInfo);

            if (!hasPermission)
            {
                NotAllowed.Throw(null);
            }

            var result = await provider.UpdateAsync(id, item, true, connectionId, cancellationToken);

            return result;
        }

        public virtual async Task<TDto> Remove(TKey id, XUserClaimsInfoDto userInfo = null, string connectionId = null, CancellationToken cancellationToken = default)
        {
            // Same check as Update: load the stored item, then allow owners or callers that pass
            // HasPermision.
            var item = await Get(id, null, cancellationToken);

            var hasPermission = IsOwned(item, userInfo) || HasPermision(userInfo);

            if (!hasPermission)
            {
                NotAllowed.Throw(null);
            }

            var result = await provider.RemoveAsync(id, false, true, connectionId, cancellationToken);

            return result;
        }

        /// <summary>
        /// Counts through the provider with no ownership or role filter.
        /// </summary>
        public virtual async Task<int> Count(CancellationToken cancellationToken = default)
        {
            var result = await provider.CountAsync(true, cancellationToken);

            return result;
        }

        public virtual async Task<bool> IsExists(TKey id, CancellationToken cancellationToken = default)
        {
            var result = await provider.IsExistsAsync(id, true, cancellationToken);

            return result;
        }

        /// <summary>
        /// The DTO overload judges the items that Update and Remove load, and the entity overload
        /// below runs inside the predicate QueryOwned builds.
        /// </summary>
        public abstract bool IsOwned(TDto item, XUserClaimsInfoDto userInfo);

        public abstract bool IsOwned(TEntity item, XUserClaimsInfoDto userInfo);
    }
}
