/*
 * Unit of work over one XDbContext subclass that exposes the context, returns per-entity DbSets,
 * and saves changes synchronously or asynchronously. TKey in GetDbSet exists only to satisfy the
 * XBaseEntity constraint.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Db;
using xModels.Base;

namespace xDataService.Interfaces
{
    public interface IXUnitOfWorks<TDbContext>
        : IDisposable
        where TDbContext : XDbContext
    {
        TDbContext DbContext { get; }
        DbSet<T> GetDbSet<T, TKey>() where T : XBaseEntity<TKey>;
        int SaveChanges();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
