/*
 * Declares a seeder tied to one entity and database name, with a repository and the service
 * configuration at hand for its single Seed operation.
 */
using System.Threading.Tasks;
using xDataService.Configuration;
using xModels.Base;

namespace xDataService.Interfaces
{
    public interface IXBaseDbSeeder<TEntity, TKey>
        where TEntity : XBaseEntity<TKey>
    {
        string Entity { get; }
        string Database { get; }
        IXBaseRepository<TEntity, TKey> Repository { get; }
        XDataServiceConfiguration DataServiceConfiguration { get; }

        Task Seed();
    }
}
