using System;
using System.Threading;
using System.Threading.Tasks;
using xDataService.Db;
using xDataService.Interfaces;
using xModels.Base;
using Microsoft.EntityFrameworkCore;

// ReSharper disable once CheckNamespace
#nullable enable
namespace xDataService.Db
{
    /// <summary>
    /// Generic Implementation for IXUnitOfWorks.
    /// </summary>
    /// <seealso cref="IXUnitOfWorks{TDbContext}" />
    /// <seealso cref="System.IDisposable" />
    public class XUnitOfWorks<TDbContext> : IXUnitOfWorks<TDbContext>, IDisposable
        where TDbContext : XDbContext
    {
        #region Properties (Public)

        /// <summary>
        /// Repositories that share this context commit through one SaveChanges call.
        /// </summary>
        public TDbContext DbContext { get; }

        #endregion Properties (Public)

        /// <summary>
        /// Initializes a new instance of the <see cref="XUnitOfWorks{TDbContext}"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public XUnitOfWorks(TDbContext context)
        {
            DbContext = context;
        }

        /// <summary>
        /// Gets Database Set by Entity Type.
        /// </summary>
        /// <typeparam name="T">Type of entity.</typeparam>
        /// <returns></returns>
        public DbSet<T> GetDbSet<T, TKey>() where T : XBaseEntity<TKey>
        {
            // TKey cannot be inferred, so both arguments are given, e.g. GetDbSet<Order, int>(). T
            // must be in the context's model, either mapped directly or registered dynamically.
            return DbContext.Set<T>();
        }

        /// <summary>
        /// Saves all changes made in this context to the database.
        /// </summary>
        /// <returns>
        /// The number of state entries written to the database.
        /// </returns>
        public int SaveChanges()
        {
            // Writes pending changes from every user of this context in one call.
            return DbContext.SaveChanges();
        }

        /// <summary>
        /// Asynchronously saves all changes made in this context to the database.
        /// This method will automatically call <see cref="M:Microsoft.EntityFrameworkCore.ChangeTracking.ChangeTracker.DetectChanges" /> to discover any
        /// changes to entity instances before saving to the underlying database. This can be disabled via
        /// <see cref="P:Microsoft.EntityFrameworkCore.ChangeTracking.ChangeTracker.AutoDetectChangesEnabled" />.
        /// </summary>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken" /> to observe while waiting for the task to complete.</param>
        /// <exception cref="T:Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException">
        /// A concurrency violation is encountered while saving to the database.
        /// A concurrency violation occurs when an unexpected number of rows are affected during save.
        /// This is usually because the data in the database has been modified since it was loaded into memory.
        /// </exception>
        /// <exception cref="T:Microsoft.EntityFrameworkCore.DbUpdateException">
        /// An error is encountered while saving to the database.
        /// </exception>
        /// <exception cref="T:System.OperationCanceledException">
        /// A cancellation token is canceled while async method is in progress.
        /// </exception>
        /// <returns>
        /// A task that represents the asynchronous save operation. The task result contains the
        /// number of state entries written to the database.
        /// </returns>
        public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return await DbContext.SaveChangesAsync(cancellationToken);
        }

        #region IDisposable Support

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Disposing here ends the context for every other holder of the same instance.
            DbContext.Dispose();
        }

        #endregion IDisposable Support
    }
}
