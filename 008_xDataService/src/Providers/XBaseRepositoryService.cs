/*
 * Lets callers work with DTOs on top of an entity repository. Write methods that take DTOs map
 * them to entities with AutoMapper, hand them to the repository and map the returned entity back.
 * Read methods map the repository's results into DTOs. The constructor builds a single mapper,
 * which holds the entity and DTO maps in both directions, the query-result maps and any extra
 * profiles; every method after that uses it. Most methods rethrow failures, but UpdateRangeAsync
 * reports them as false, and the count and existence calls pass straight through with no mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore.Query;
using xCommons.Extensions;
using xDataService.Interfaces;

using xModels.Base;
using xModels.Dtos;
using Expr = System.Linq.Expressions;

namespace xDataService.Providers
{
    /// <summary>
    /// Base Repository Service which provides auto mapping
    /// </summary>
    public abstract class XBaseRepositoryService<TEntity, TDto, TKey> : IXBaseRepositoryService<TEntity, TDto, TKey> where TEntity : XBaseEntity<TKey> where TDto : XBaseEntityDto<TKey>
    {
        /// <summary>
        /// Built once in the constructor and shared by every method, so all conversions follow the
        /// same maps.
        /// </summary>
        public AutoMapper.IMapper Mapper { get; }

        /// <summary>
        /// The data layer that every operation delegates to; the service keeps no other state of
        /// its own.
        /// </summary>
        public IXBaseRepository<TEntity, TKey> Repository { get; }

        /// <summary>
        /// The configuration that Mapper was created from, holding the maps registered below and
        /// any added profiles.
        /// </summary>
        public MapperConfiguration MapperConfiguration { get; }

        /// <param name="mapperProfiles">auto mapping profiles</param>
        public XBaseRepositoryService(IXBaseRepository<TEntity, TKey> repository, IEnumerable<Profile>? mapperProfiles = null)
        {
            Repository = repository;

            MapperConfiguration = new MapperConfiguration
            (
                cfg =>
                {
                    // Deleted is ignored in both directions, so mapping never copies the
                    // soft-delete flag between entity and DTO; that flag is handled through the
                    // repository's softDelete and ignoreSoftDeleteds parameters instead.
                    cfg.CreateMap<TEntity, TDto>()
                        .ForMember(dest => dest.Deleted, opt => opt.Ignore());

                    // QueryAsync needs this map to convert a whole query result in one call;
                    // AutoMapper fills its members by using the element maps registered alongside
                    // it.
                    cfg.CreateMap<XQueryResult<TEntity>, XQueryResult<TDto>>();

                    cfg.CreateMap<TDto, TEntity>()
                        .ForMember(dest => dest.Deleted, opt => opt.Ignore());

                    cfg.CreateMap<XQueryResult<TDto>, XQueryResult<TEntity>>();

                    // Extra profiles are added only when mapperProfiles passes both the IsNull and
                    // HasChild checks; otherwise only the four maps above exist.
                    if (!mapperProfiles.IsNull() && mapperProfiles.HasChild())
                    {
                        cfg.AddProfiles(mapperProfiles!);
                    }
                }
            );

            // Created after configuration is complete; maps cannot be added to this mapper later.
            Mapper = MapperConfiguration.CreateMapper();
        }

        public async Task<TDto> AddAsync(TDto item, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            // Null comes back for a null item; a failure reaches the caller.
            TDto result = null;

            bool isValid = !item.IsNull();

            if (!isValid)
            {
                return result;
            }
            
            try
            {
                // The DTO becomes a new entity before the repository sees it, so the DTO's Deleted
                // value is not carried over.
                TEntity entity = Mapper.Map<TEntity>(item);

                // The entity the repository returns replaces the mapped one, so values the
                // repository sets show up in the DTO sent back.
                entity = await this.Repository.AddAsync(entity, saveChanges, cancellationToken);

                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                // A bare throw rethrows with the original stack trace; the catch adds no handling.
                throw;
            }

            return result;
        }

        
        public async Task<TDto> AddOrUpdateAsync(TDto item, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            // Null comes back for a null item; a failure reaches the caller.
            TDto result = null;

            bool isValid = !item.IsNull();

            if (!isValid)
            {
                return result;
            }

            try
            {
                TEntity entity = Mapper.Map<TEntity>(item);

                // Whether this adds or updates is left to the repository; this method only
                // converts on either side of the call.
                entity = await this.Repository.AddOrUpdateAsync(entity, saveChanges, cancellationToken);

                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        public async Task AddRangeAsync(IEnumerable<TDto> items, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            // A null or empty sequence returns at once without touching the repository and without
            // raising an error.
            bool isValid = !items.IsNull() && items.HasChild();

            if (!isValid)
            {
                return;
            }

            try
            {
                // The whole sequence is mapped in one call; because nothing is returned, callers
                // get back no repository-set values such as keys.
                IEnumerable<TEntity> entities = Mapper.Map<IEnumerable<TEntity>>(items);

                await this.Repository.AddRangeAsync(entities, saveChanges, cancellationToken);
            }
            catch
                (Exception)
            {
                throw;
            }
        }

        
        public async Task<TDto> UpdateAsync(TKey id, TDto item, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            TDto result = null;

            try
            {
                // The item is not checked for null first. Any exception from mapping reaches
                // the caller.
                TEntity entity = Mapper.Map<TEntity>(item);

                // The key passed to the repository is the given id, not item.Id.
                entity = await this.Repository.UpdateAsync(id, entity, saveChanges, cancellationToken);

                // Maps the repository's returned entity, not the input, so the caller sees the
                // state after the update.
                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }


        public async Task<bool> UpdateRangeAsync(IEnumerable<TDto> items, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            // The result doubles as the validity flag, so a null or empty sequence yields false
            // without a repository call.
            bool result = !items.IsNull() && items.HasChild();

            if (!result)
            {
                return result;
            }

            try
            {
                IEnumerable<TEntity> entities = Mapper.Map<IEnumerable<TEntity>>(items);

                // The repository's own boolean becomes the answer when no exception occurs.
                result = await this.Repository.UpdateRangeAsync(entities, saveChanges, cancellationToken);
            }
            catch
                (Exception)
            {
                // Unlike the other methods, any exception is swallowed here, including
                // OperationCanceledException, so a caller sees false and cannot tell a failure
                // from a repository that reported false.
                result = false;
            }

            return result;
        }


        public async Task<TDto> RemoveAsync(TKey id, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            // A failure reaches the caller. The repository decides between soft and hard removal
            // by the softDelete flag, which defaults to soft.
            TDto result = null;

            try
            {
                // Only the key goes to the repository; no DTO is mapped on the way in.
                TEntity entity = await this.Repository.RemoveAsync(id, softDelete, saveChanges, cancellationToken);

                // The removed entity from the repository is mapped back, so the caller can inspect
                // what was removed.
                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Unlike AddAsync, the item is not checked for null before mapping.
        /// </summary>
        public async Task<TDto> RemoveAsync(TDto item, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            TDto result = null;

            try
            {
                TEntity entity = Mapper.Map<TEntity>(item);

                // The whole mapped entity is passed rather than its key, leaving the repository to
                // locate the record from it.
                entity = await this.Repository.RemoveAsync(entity, softDelete, saveChanges, cancellationToken);

                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        public async Task RemoveRangeAsync(IEnumerable<TDto> items, bool softDelete = true, bool saveChanges = true, CancellationToken cancellationToken = default)

        {
            bool isValid = !items.IsNull() && items.HasChild();

            if (!isValid)
            {
                return;
            }
            
            // Unlike the other methods, mapping here sits outside the try; a mapping exception
            // and a repository exception both reach the caller.
            IEnumerable<TEntity> entities = Mapper.Map<IEnumerable<TEntity>>(items);

            try
            {
                // Nothing is returned, so the caller does not learn which items were removed.
                await this.Repository.RemoveRangeAsync(entities, softDelete, saveChanges, cancellationToken);
            }
            catch
                (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Passes straight through with no mapping; ignoreSoftDeleteds defaults to true, matching
        /// the read methods.
        /// </summary>
        public async Task<int> CountAsync(bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)

            => await this.Repository.CountAsync
            (
                ignoreSoftDeleteds,
                
                cancellationToken
            );

        /// <summary>
        /// totalItems is handed on unchanged and may be null; how a missing count is resolved is up
        /// to the repository.
        /// </summary>
        public async Task<int> PagesCountAsync(int pageSize, int? totalItems = default, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)

            => await this.Repository.PagesCountAsync
            (
                pageSize,

                totalItems,

                ignoreSoftDeleteds,

                cancellationToken
            );

        /// <summary>
        /// Checks existence by key only, with no entity loaded or mapped at this level.
        /// </summary>
        public async Task<bool> IsExistsAsync(TKey id, bool ignoreSoftDeleteds = true, CancellationToken cancellationToken = default)

            => await this.Repository.IsExistsAsync
            (
                id,

                ignoreSoftDeleteds,
                
                cancellationToken
            );

        public async Task<TDto> GetAsync(TKey id, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includeBuilder = null, CancellationToken cancellationToken = default)
 
        {
            // Null when nothing is found; any failure, including exceptions from includeBuilder,
            // reaches the caller.
            TDto result = null;

            try
            {
                TEntity entity = await this.Repository.GetAsync
                (
                    id,

                    ignoreSoftDeleteds,

                    includeBuilder,
                    
                    cancellationToken
                );

                // A null entity from the repository maps to the null result described above.
                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        public async Task<IEnumerable<TDto>> GetAllAsync(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includeBuilder = null, CancellationToken cancellationToken = default)

        {
            // Starts empty; a failure reaches the caller rather than looking like no records.
            IEnumerable<TDto> result = Enumerable.Empty<TDto>();

            try
            {
                IEnumerable<TEntity> entities = await this.Repository.GetAllAsync
                (
                    ignoreSoftDeleteds,

                    orderBuilder,

                    includeBuilder,

                    cancellationToken
                );

                // The repository's full list is converted in one call, so the whole result is held
                // in memory; GetAllAsAsyncEnumerable instead converts items one at a time.
                result = Mapper.Map<IEnumerable<TDto>>(entities);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }


        public async IAsyncEnumerable<TDto> GetAllAsAsyncEnumerable(bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includeBuilder = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)

        {
            // The token is not handed to the repository call; it is checked here between items.
            // EnumeratorCancellation lets a token supplied through WithCancellation reach this
            // parameter.
            await foreach (TEntity entity in this.Repository.GetAllAsAsyncEnumerable(ignoreSoftDeleteds, orderBuilder, includeBuilder))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancelling ends the stream quietly at the next item rather than throwing
                    // OperationCanceledException, so consumers see a shorter sequence.
                    break;
                }

                // Each entity is mapped as it arrives, so nothing is buffered at this level.
                yield return Mapper.Map<TDto>(entity);
            }
        }

        public async Task<TDto> FindOneAsync(Expr.Expression<Func<TEntity, bool>>? predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includeBuilder = null, CancellationToken cancellationToken = default)

        {
            // Null when nothing matches; a failure reaches the caller.
            TDto result = null;

            try
            {
                // The nullable predicate is passed on unchanged; this method does not check it.
                TEntity entity = await this.Repository.FindOneAsync
                (
                    predicate,

                    ignoreSoftDeleteds,

                    includeBuilder,

                    cancellationToken
                );

                result = Mapper.Map<TDto>(entity);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        public async Task<IEnumerable<TDto>> FindManyAsync(Expr.Expression<Func<TEntity, bool>>? predicate, bool ignoreSoftDeleteds = true, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includeBuilder = null, CancellationToken cancellationToken = default)

        {
            // Empty when nothing matches; a failure reaches the caller.
            IEnumerable<TDto> result = Enumerable.Empty<TDto>();

            try
            {
                // The predicate, ordering and includes all go to the repository, which shapes the
                // query; only the final list is mapped here.
                IEnumerable<TEntity> entities = await this.Repository.FindManyAsync
                (
                    predicate,

                    ignoreSoftDeleteds,

                    orderBuilder,

                    includeBuilder,

                    cancellationToken
                );

                result = Mapper.Map<IEnumerable<TDto>>(entities);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        public async Task<XQueryResult<TDto>> QueryAsync(XQuery query, bool ignoreSoftDeleteds = true, Expr.Expression<Func<TEntity, bool>>? predicate = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBuilder = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includeBuilder = null, CancellationToken cancellationToken = default)
        {
            // A failure reaches the caller.
            XQueryResult<TDto> result = null;

            try
            {
                XQueryResult<TEntity> entityResult = await this.Repository.QueryAsync
                (
                    query,

                    ignoreSoftDeleteds,

                    predicate,

                    orderBuilder,

                    includeBuilder,

                    cancellationToken
                );

                // The whole entity result, its items along with its other members, is converted in
                // one call through the XQueryResult map registered in the constructor.
                result = Mapper.Map<XQueryResult<TDto>>(entityResult);
            }
            catch
                (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Empty, because the service itself holds nothing to release and does not dispose the
        /// repository; virtual so subclasses can release their own resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

}
