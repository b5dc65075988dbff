/*
 * Defines a Note entity with all the types the data service needs for it: EF context, repository,
 * events, GraphQL object type, type helper, query and schema. The MainDb descriptor ties them
 * together under the database name "Main", and the other test files in this namespace reuse them.
 * The test builds a service provider from in-memory JSON that names a SQLite file. It adds a note
 * in one scope, reads it back in a second scope and then deletes the file.
 */
using System.Text;
using GraphQL.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using xDataService.Configuration;
using xDataService.DI;
using xDataService.Db;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using xModels.Base;
using Xunit;

namespace xTests.xDataService
{
    /// <summary>
    /// Int key from the base entity; Text is the only added column.
    /// </summary>
    public class Note : XBaseEntity<int>
    {
        public string Text { get; set; }
    }

    public class NoteContext : XDbContext
    {
        /// <summary>
        /// Passes the database name "Main", the same name MainDb, SubscribedDb and the
        /// configuration keys use.
        /// </summary>
        public NoteContext(DbContextOptions<NoteContext> options, XDataServiceConfiguration config, XEntityRegisterarHandlerService handlers)
            : base("Main", options, config, handlers) { }

        /// <summary>
        /// Note is the only entity in this context's EF model.
        /// </summary>
        public override void OnXModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Note>();

        /// <summary>
        /// Nothing is added here; the provider settings arrive through the options given to the
        /// constructor.
        /// </summary>
        public override void OnXConfiguring(DbContextOptionsBuilder optionsBuilder) { }
    }

    public class NoteRepository : XBaseEFRepository<Note, int, NoteContext>
    {
        public NoteRepository(IXUnitOfWorks<NoteContext> unitOfWorks, XDataServiceConfiguration configuration, IXKeyGenerator<Note, int> keyGenerator, IXBaseRepositoryEvents<Note> events)
            : base(unitOfWorks, configuration, keyGenerator, events) { }
    }

    /// <summary>
    /// No overrides, so the base event behaviour is used unchanged.
    /// </summary>
    public class NoteEvents : XBaseRepositoryEvents<Note> { }

    public class NoteGraph : XBaseGraphObjectType<Note, int>
    {
        /// <summary>
        /// Adds Text beside the base type's fields; the subscription test requests id and text.
        /// </summary>
        public NoteGraph() => Field(x => x.Text);
    }

    public class NoteTypeHelper : XBaseGraphQLTypeHelper<Note, int>
    {
        public NoteTypeHelper(XDataServiceConfiguration configuration) : base(configuration) { }
        /// <summary>
        /// These names become the GraphQL field names of the query, e.g. "notes" for the list and
        /// "note" for one item.
        /// </summary>
        public override string GetInQueryCollectionName() => "notes";
        public override string GetInQuerySingleName() => "note";
        /// <summary>
        /// Text is the property the GraphQL find fields search on.
        /// </summary>
        public override string GetGraphQLFindSearchProperty() => nameof(Note.Text);
    }

    public class NoteQuery : XBaseGraphQLQuery<Note, int, NoteGraph, IntGraphType>
    {
        public NoteQuery(XDataServiceConfiguration configuration, IXBaseRepository<Note, int> repository, IXBaseGraphQLTypeHelper<Note, int> helper)
            : base(configuration, repository, helper) { }
    }

    public class NoteSchema : Schema
    {
        /// <summary>
        /// Sets only Query, so this schema has no subscriptions; SubscribedNoteSchema adds them.
        /// </summary>
        public NoteSchema(IServiceProvider services) : base(services) => Query = services.GetRequiredService<NoteQuery>();
    }

    public class MainDb : XDatabaseDescriptor<NoteContext>
    {
        public MainDb() : base("Main", new List<XRepositoryDescriptor>
        {
            new XEFRepositoryDescriptor<Note, int, IXKeyGenerator<Note, int>, XIntKeyGenerator<Note>, IXBaseRepositoryEvents<Note>, NoteEvents,
                NoteGraph, IntGraphType, NoteQuery, IXBaseGraphQLTypeHelper<Note, int>, NoteTypeHelper, NoteSchema,
                IXBaseRepository<Note, int>, NoteRepository, NoteContext>()
        }) { }
    }

    public class XDataServiceTests
    {
        [Fact]
        public async Task SqliteDatabaseFromConfigurationStoresAndReadsBack()
        {
            var file = Path.Combine(Path.GetTempPath(), $"xds-{Guid.NewGuid():N}.db");
            // The database file path is spliced into the connection string under
            // DataServiceConfiguration:Databases:Main.
            var json = "{\"DataServiceConfiguration\":{\"Databases\":{\"Main\":{\"Provider\":\"SQLite\",\"ConnectionString\":\"Data Source=" + file + "\"}}}}";
            var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
            var services = new ServiceCollection().AddLogging();
            // No lifetime argument is passed, so the registration default applies, unlike the
            // Singleton used by the subscription test.
            services.AddXDatabase(configuration, new MainDb());
            using var provider = services.BuildServiceProvider();

            int id;
            // The add runs in its own scope, and the read below in a new one, so the read does not
            // reuse the services of the scope that wrote the row.
            using (var scope = provider.CreateScope())
            {
                var added = await scope.ServiceProvider.GetRequiredService<IXBaseRepository<Note, int>>().AddAsync(new Note { Text = "hello" });
                id = added.Id;
            }
            using (var scope = provider.CreateScope())
            {
                var stored = await scope.ServiceProvider.GetRequiredService<IXBaseRepository<Note, int>>().GetAsync(id);
                Assert.Equal("hello", stored.Text);
            }
            // The key generator has assigned a positive key.
            Assert.True(id > 0);
            File.Delete(file);
        }
    }
}
