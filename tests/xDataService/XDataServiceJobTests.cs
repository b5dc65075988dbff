/*
 * Exercises the xDataService data layer against real databases and in memory. The types at the top
 * are small test entities, a context, repositories, a seeder, a DTO service and descriptors that
 * tell AddXDatabase which repository, key generator, event, GraphQL and seeder types to register
 * for each entity. Services builds a service provider from JSON configuration for the database
 * named Main, by default a fresh SQLite file per test instance that Dispose deletes. Tests resolve
 * repositories through scopes and check CRUD, soft delete, querying and paging, key generation,
 * change events, seeding modes, table mapping, DTO mapping, failure on an unopenable database, and
 * reference and cursor strings.
 */
using System.Text;
using AutoMapper;
using GraphQL.Types;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using xDataService.Configuration;
using xDataService.DI;
using xDataService.Db;
using xDataService.Extensions;
using xDataService.GraphQL;
using xDataService.Helpers;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using xModels.Base;
using xModels.Dtos;
using Xunit;

namespace xTests.xDataService
{
    // Tag and Label are mapped only by JobRegisterar; Memo lives in the in-memory repository.
    public class Tag : XBaseEntity<Guid> { public string Name { get; set; } }

    public class Label : XBaseEntity<string> { public string Name { get; set; } }

    public class Memo : XBaseEntity<int> { public string Text { get; set; } }

    /// <summary>
    /// Registers Tag and Label under the group Jobs, the group JobContext names in its base call,
    /// and ConfigureEntities puts Label in the Labels table.
    /// </summary>
    public class JobRegisterar : XBaseEntityRegisterar
    {
        public JobRegisterar() : base("Jobs") { AddEntity<Tag, Guid>(); AddEntity<Label, string>(); }

        public override void ConfigureEntities(ModelBuilder modelBuilder) => modelBuilder.Entity<Label>().ToTable("Labels");
    }

    public class JobContext : XDbContext
    {
        /// <summary>
        /// Uses the database name Main, the one Services configures, and the registerar group Jobs.
        /// </summary>
        public JobContext(DbContextOptions<JobContext> options, XDataServiceConfiguration config, XEntityRegisterarHandlerService handlers)
            : base("Main", options, config, handlers, new[] { "Jobs" }) { }

        public override void OnXModelCreating(ModelBuilder modelBuilder) { }

        public override void OnXConfiguring(DbContextOptionsBuilder optionsBuilder) { }
    }

    public class Events<T> : XBaseRepositoryEvents<T> { }

    public class Graph<T, TKey> : XBaseGraphObjectType<T, TKey> where T : XBaseEntity<TKey> { }

    public class TypeHelper<T, TKey> : XBaseGraphQLTypeHelper<T, TKey> where T : XBaseEntity<TKey>
    {
        public TypeHelper(XDataServiceConfiguration configuration) : base(configuration) { }
        /// <summary>
        /// Names the GraphQL fields after the entity type, for example Tags and Tag, and finds
        /// single items by Id.
        /// </summary>
        public override string GetInQueryCollectionName() => typeof(T).Name + "s";
        public override string GetInQuerySingleName() => typeof(T).Name;
        public override string GetGraphQLFindSearchProperty() => "Id";
    }

    public class Query<T, TKey> : XBaseGraphQLQuery<T, TKey, Graph<T, TKey>, IdGraphType> where T : XBaseEntity<TKey>
    {
        public Query(XDataServiceConfiguration configuration, IXBaseRepository<T, TKey> repository, IXBaseGraphQLTypeHelper<T, TKey> helper)
            : base(configuration, repository, helper) { }
    }

    /// <summary>
    /// EF repository for any entity over JobContext, taking its unit of work, key generator and
    /// events from the container.
    /// </summary>
    public class JobRepository<T, TKey> : XBaseEFRepository<T, TKey, JobContext> where T : XBaseEntity<TKey>
    {
        public JobRepository(IXUnitOfWorks<JobContext> unitOfWorks, XDataServiceConfiguration configuration, IXKeyGenerator<T, TKey> keyGenerator, IXBaseRepositoryEvents<T> events)
            : base(unitOfWorks, configuration, keyGenerator, events) { }
    }

    /// <summary>
    /// In-memory repository for Memo; no context is involved.
    /// </summary>
    public class MemoRepository : XBaseInMemoryRepository<Memo, int>
    {
        public MemoRepository(XDataServiceConfiguration configuration, IXKeyGenerator<Memo, int> keyGenerator, IXBaseRepositoryEvents<Memo> events)
            : base(configuration, keyGenerator, events) { }
    }

    public class LabelMemory : XBaseInMemoryRepository<Label, string>
    {
        /// <summary>
        /// Passes null as the key generator, so the test that uses it supplies each Id itself.
        /// </summary>
        public LabelMemory(XDataServiceConfiguration configuration, IXBaseRepositoryEvents<Label> events) : base(configuration, null, events) { }
    }

    public class NoteSeeder : XBaseDbSeeder<Note, int>
    {
        /// <summary>
        /// Seeds Note into database Main under the name Note, matching the Note key of SeedItems in
        /// the configuration Services builds.
        /// </summary>
        public NoteSeeder(IXBaseRepository<Note, int> repository, XDataServiceConfiguration configuration)
            : base(nameof(Note), "Main", repository, configuration) { }
    }

    public class NoteDto : XBaseEntityDto<int>
    {
        public string Text { get; set; }
        public int Length { get; set; }
    }

    public class NoteProfile : Profile
    {
        /// <summary>
        /// Length is computed from Text on the way to the DTO, so hello maps to 5.
        /// </summary>
        public NoteProfile() => CreateMap<Note, NoteDto>().ForMember(d => d.Length, o => o.MapFrom(s => s.Text.Length));
    }

    public class NoteService : XBaseRepositoryService<Note, NoteDto, int>
    {
        /// <summary>
        /// The service maps between Note and NoteDto with this profile only.
        /// </summary>
        public NoteService(IXBaseRepository<Note, int> repository) : base(repository, new Profile[] { new NoteProfile() }) { }
    }

    public class JobDb : XDatabaseDescriptor<JobContext>
    {
        public JobDb() : base("Main", new List<XRepositoryDescriptor> { Ef<Tag, Guid, XGuidKeyGenerator<Tag>>(), Ef<Label, string, XStringKeyGenerator<Label>>() }) { }

        /// <summary>
        /// Builds an EF descriptor for one entity; only the entity, key and key generator vary, and
        /// every entity shares the Events, Graph, Query, TypeHelper and JobRepository wrappers over
        /// JobContext.
        /// </summary>
        static XRepositoryDescriptor Ef<T, TKey, TKeyGenerator>() where T : XBaseEntity<TKey> where TKeyGenerator : XKeyGenerator<T, TKey> =>
            new XEFRepositoryDescriptor<T, TKey, IXKeyGenerator<T, TKey>, TKeyGenerator, IXBaseRepositoryEvents<T>, Events<T>, Graph<T, TKey>, IdGraphType,
                Query<T, TKey>, IXBaseGraphQLTypeHelper<T, TKey>, TypeHelper<T, TKey>, NoteSchema, IXBaseRepository<T, TKey>, JobRepository<T, TKey>, JobContext>();
    }

    public class SeededDb : XDatabaseDescriptor<NoteContext>
    {
        /// <summary>
        /// Describes Note in NoteContext with NoteSeeder as its seeder, which UseXDatabase runs.
        /// </summary>
        public SeededDb() : base("Main", new List<XRepositoryDescriptor>
        {
            new XEFRepositoryDescriptor<Note, int, IXKeyGenerator<Note, int>, XIntKeyGenerator<Note>, IXBaseRepositoryEvents<Note>, NoteEvents,
                NoteGraph, IntGraphType, NoteQuery, IXBaseGraphQLTypeHelper<Note, int>, NoteTypeHelper, NoteSchema,
                IXBaseRepository<Note, int>, NoteRepository, NoteContext, IXBaseDbSeeder<Note, int>, NoteSeeder>()
        }) { }
    }

    public class XDataServiceJobTests : IDisposable
    {
        // .ci/test creates this database and user on the local MariaDB.
        private const string MariaDb = "server=127.0.0.1;port=3306;database=xds;user=xds;password=xds-pass";

        /// <summary>
        /// A new temp path per test instance; xUnit builds one instance per test, so SQLite tests
        /// do not share a file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), $"xds-{Guid.NewGuid():N}.db");

        public void Dispose() => File.Delete(file);

        private ServiceProvider Services(XDatabaseDescriptor db, string settings = "", string provider = "SQLite", string connection = null)
        {
            // settings is spliced in before Databases and must end with a comma. Soft delete is
            // on, so removals hide rows by default, and SeedItems gives Note the two rows a and b
            // for the seeding test.
            var json = "{\"DataServiceConfiguration\":{\"EnableSoftDelete\":true,\"PagingConfiguration\":{\"MinAvailablePageSize\":1}," + settings
                + "\"Databases\":{\"Main\":{\"Provider\":\"" + provider + "\",\"ConnectionString\":\"" + (connection ?? "Data Source=" + file) + "\","
                + "\"SeedItems\":{\"Note\":[{\"Text\":\"a\"},{\"Text\":\"b\"}]}}}}}";
            var services = new ServiceCollection().AddLogging();
            // The configuration is read from the JSON in memory, so no settings file is involved.
            services.AddXDatabase(new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build(), db);
            return services.BuildServiceProvider();
        }

        private static IXBaseRepository<T, TKey> Repo<T, TKey>(IServiceScope scope) where T : XBaseEntity<TKey> =>
            scope.ServiceProvider.GetRequiredService<IXBaseRepository<T, TKey>>();

        [Theory]
        [InlineData("SQLite", null)]
        [InlineData("MySQL", MariaDb)]
        public async Task EfRepositoryCrudFromSettings(string provider, string connection)
        {
            // The MySQL case needs the local MariaDB; the run prefix keeps rows left by earlier
            // runs on that shared database out of the checks.
            using var services = Services(new MainDb(), provider: provider, connection: connection);
            var run = Guid.NewGuid().ToString("N");
            // Each phase uses its own scope, so later phases read through newly resolved services.
            using (var scope = services.CreateScope())
            {
                var repo = Repo<Note, int>(scope);
                var a = await repo.AddAsync(new Note { Text = run + "a" });
                await repo.AddRangeAsync(new[] { new Note { Text = run + "b" }, new Note { Text = run + "c" } });
                Assert.Equal(run + "A", (await repo.UpdateAsync(a.Id, new Note { Text = run + "A" })).Text);
                // Without an Id this adds a fourth row.
                await repo.AddOrUpdateAsync(new Note { Text = run + "d" });
            }
            using (var scope = services.CreateScope())
            {
                var repo = Repo<Note, int>(scope);
                var mine = (await repo.FindManyAsync(n => n.Text.StartsWith(run))).OrderBy(n => n.Id).ToList();
                // Ordered by Id the rows are the updated a, then b, c and the added d.
                Assert.Equal(new[] { "A", "b", "c", "d" }, mine.Select(n => n.Text.Substring(run.Length)));
                Assert.Equal(run + "A", (await repo.GetAsync(mine[0].Id)).Text);
                Assert.Equal(mine[1].Id, (await repo.FindOneAsync(n => n.Text == run + "b")).Id);
                await repo.AddOrUpdateAsync(new Note { Id = mine[3].Id, Text = run + "D" });
                // With soft delete enabled the default removal only hides b, while c is removed
                // for good.
                await repo.RemoveAsync(mine[1].Id);
                await repo.RemoveAsync(mine[2].Id, softDelete: false);
            }
            using (var scope = services.CreateScope())
            {
                var repo = Repo<Note, int>(scope);
                // Passing false lets soft-deleted rows through, so b stays listed and only the
                // hard-deleted c is missing.
                var all = (await repo.GetAllAsync(false)).Where(n => n.Text.StartsWith(run)).ToList();
                Assert.Equal(new[] { "A", "b", "D" }, all.OrderBy(n => n.Id).Select(n => n.Text.Substring(run.Length)));
                Assert.False(await repo.IsExistsAsync(all[1].Id));
                Assert.True(await repo.IsExistsAsync(all[1].Id, ignoreSoftDeleteds: false));
                // An unknown id updates nothing; a soft-deleted row's key updates that row.
                Assert.Null(await repo.UpdateAsync(-1, new Note { Text = run }));
                await repo.AddOrUpdateAsync(new Note { Id = all[1].Id, Text = run + "B" });
                // After the update b is found again by the default check, which skips soft-deleted
                // rows.
                Assert.True(await repo.IsExistsAsync(all[1].Id));
            }
        }

        [Fact]
        public async Task QueryFiltersSortsPagesAndCounts()
        {
            using var services = Services(new MainDb());
            using var scope = services.CreateScope();
            var repo = Repo<Note, int>(scope);
            await repo.AddRangeAsync(new[] { "Pear", "Apple", "Peach", "Plum", "Grape" }.Select(t => new Note { Text = t }));
            // Plum is soft-deleted, leaving four live rows.
            await repo.RemoveAsync((await repo.FindOneAsync(n => n.Text == "Plum")).Id);

            // Four live rows at page size 2 give 2 pages; Pear, Peach and Grape contain Pe when
            // case is ignored, giving 3 filtered rows and 2 filtered pages, and sorted by Text
            // descending the first page is Pear then Peach. The lower-case text still selects the
            // Text property.
            var page = await repo.QueryAsync(new XQuery { Filter = "Pe", SortBy = "text", IsAscending = false, PageSize = 2 });
            Assert.Equal(new[] { "Pear", "Peach" }, page.Items.Select(n => n.Text));
            Assert.Equal((4, 3, 2, 2), (page.TotalItems, page.TotalFilteredItems, page.TotalPages, page.TotalFilteredPages));

            // The predicate and the soft-delete flag reach the rows the query reads.
            var owned = await repo.QueryAsync(new XQuery { PageSize = 10 }, false, n => n.Text.StartsWith("P"));
            // Plum is listed only because false includes soft-deleted rows; Apple and Grape fail
            // the predicate.
            Assert.Equal(new[] { "Pear", "Peach", "Plum" }, owned.Items.Select(n => n.Text));
        }

        [Fact]
        public async Task GuidAndStringKeysAreGeneratedAndChangesPublished()
        {
            using var services = Services(new JobDb());
            using var scope = services.CreateScope();
            var seen = new List<string>();
            var events = scope.ServiceProvider.GetRequiredService<IXBaseRepositoryEvents<Tag>>();
            // Each subscription records the event kind and the model's Name; only Tag events are
            // observed, so the Label add never shows up.
            using var added = events.OnAddObservable.Subscribe(e => seen.Add("add " + e.Model.Name));
            using var updated = events.OnUpdateObservable.Subscribe(e => seen.Add("update " + e.Model.Name));
            using var removed = events.OnRemoveObservable.Subscribe(e => seen.Add("remove " + e.Model.Name));

            var tags = Repo<Tag, Guid>(scope);
            var tag = await tags.AddAsync(new Tag { Name = "t" });
            // XStringKeyGenerator fills the string key, and the assertions below show it is a Guid
            // in text form.
            var label = await Repo<Label, string>(scope).AddAsync(new Label { Name = "l" });
            await tags.UpdateAsync(tag.Id, new Tag { Name = "u" });
            await tags.RemoveAsync(tag.Id);

            Assert.NotEqual(Guid.Empty, tag.Id);
            Assert.True(Guid.TryParse(label.Id, out _));
            Assert.Equal("l", (await Repo<Label, string>(scope).GetAsync(label.Id)).Name);
            // The remove event carries the name u set by the update.
            Assert.Equal(new[] { "add t", "update u", "remove u" }, seen);
        }

        [Theory]
        [InlineData("None", 1)]
        [InlineData("AddIfNotExists", 2)]
        [InlineData("AddOrUpdate", 2)]
        public async Task UseXDatabaseSeedsInEachMode(string mode, int expected)
        {
            var db = new SeededDb();
            // The mode reaches the DataServiceConfiguration section through the settings argument.
            using var services = Services(db, "\"SeedingMode\":\"" + mode + "\",");
            using (var scope = services.CreateScope())
            {
                // A row a exists before seeding, so the modes differ in what they do with the
                // configured a and b.
                await Repo<Note, int>(scope).AddAsync(new Note { Text = "a" });
            }

            var app = new ApplicationBuilder(services);
            // Applied twice to show that repeating the seed does not add rows again.
            app.UseXDatabase(db);
            app.UseXDatabase(db);

            using (var scope = services.CreateScope())
            {
                // None leaves only the manually added a; both other modes end with exactly one a
                // and one b, so the existing a is not duplicated.
                Assert.Equal(new[] { "a", "b" }.Take(expected), (await Repo<Note, int>(scope).GetAllAsync()).Select(n => n.Text).Order());
            }
        }

        [Fact]
        public async Task RegisterarEntitiesGetTheirTables()
        {
            using var services = Services(new JobDb());
            using var scope = services.CreateScope();
            await Repo<Label, string>(scope).AddAsync(new Label { Name = "l" });
            var context = scope.ServiceProvider.GetRequiredService<JobContext>();

            Assert.NotNull(context.Model.FindEntityType(typeof(Tag)));
            // Entity configurations are looked for only where entities are.
            Assert.Contains(typeof(Tag).Assembly, XDataServiceHelper.ExtractEntityAssemblies());
            Assert.DoesNotContain(typeof(object).Assembly, XDataServiceHelper.ExtractEntityAssemblies());
            // SqlQueryRaw of a scalar reads a column named Value; one row in Labels shows
            // ConfigureEntities mapped Label to that table.
            Assert.Equal(1, context.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM Labels").AsEnumerable().Single());
        }

        [Fact]
        public async Task InMemoryRepositoryBehindTheInterface()
        {
            var services = new ServiceCollection();
            // No database here: only the configuration and one in-memory repository descriptor are
            // registered.
            services.AddXDataServiceConfiguration(new XDataServiceConfiguration { EnableSoftDelete = true });
            services.AddXRepository(new XInMemoryRepositoryDescriptor<Memo, int, IXKeyGenerator<Memo, int>, XIntKeyGenerator<Memo>, IXBaseRepositoryEvents<Memo>, Events<Memo>,
                Graph<Memo, int>, IdGraphType, Query<Memo, int>, IXBaseGraphQLTypeHelper<Memo, int>, TypeHelper<Memo, int>, NoteSchema, IXBaseRepository<Memo, int>, MemoRepository>());
            using var provider = services.BuildServiceProvider();
            using (var scope = provider.CreateScope())
            {
                var repo = Repo<Memo, int>(scope);
                // Ids are given explicitly here.
                await repo.AddRangeAsync(new[] { new Memo { Id = 1, Text = "one" }, new Memo { Id = 2, Text = "two" }, new Memo { Id = 3, Text = "three" } });
                Assert.Equal("deux", (await repo.UpdateAsync(2, new Memo { Id = 2, Text = "deux" })).Text);
                await repo.RemoveAsync(3);
            }
            // A second scope still sees the rows written in the first, so the stored rows outlive
            // a scope.
            using (var scope = provider.CreateScope())
            {
                var repo = Repo<Memo, int>(scope);
                Assert.IsType<MemoRepository>(repo);
                Assert.Equal("deux", (await repo.GetAsync(2)).Text);
                // Memo 3 was soft-deleted, so both counts give 2 and it does not exist by default.
                Assert.Equal((2, 2, false), (await repo.CountAsync(), await repo.GetAllAsAsyncEnumerable().CountAsync(), await repo.IsExistsAsync(3)));
                Assert.Equal(1, (await repo.FindOneAsync(m => m.Text == "one")).Id);
                // With false the soft-deleted three is included; the predicate drops one, and
                // sorting by Text puts deux before three.
                var query = await repo.QueryAsync(new XQuery { SortBy = "Text", PageSize = 10 }, false, m => m.Id > 1);
                Assert.Equal(new[] { "deux", "three" }, query.Items.Select(m => m.Text));
            }
        }

        [Fact]
        public async Task InMemoryStringKeysWithoutAGeneratorAddAndUpdate()
        {
            // Built directly, without a service provider and without a key generator.
            var repo = new LabelMemory(new XDataServiceConfiguration(), new Events<Label>());

            await repo.AddOrUpdateAsync(new Label { Id = "red", Name = "Red" });
            // The same Id replaces the stored Name.
            await repo.AddOrUpdateAsync(new Label { Id = "red", Name = "Rouge" });

            Assert.Equal("Rouge", (await repo.GetAsync("red")).Name);
        }

        [Fact]
        public async Task DtoServiceMapsThroughItsProfiles()
        {
            using var services = Services(new MainDb());
            using var scope = services.CreateScope();
            // NoteService is created with the scope's IXBaseRepository<Note, int> injected.
            var service = ActivatorUtilities.CreateInstance<NoteService>(scope.ServiceProvider);

            var added = await service.AddAsync(new NoteDto { Text = "hello" });
            var updated = await service.UpdateAsync(added.Id, new NoteDto { Id = added.Id, Text = "hi" });

            // The first row in the new file gets Id 1, and Length 5 comes from hello through
            // NoteProfile.
            Assert.Equal((1, 5), (added.Id, added.Length));
            Assert.Equal(("hi", 2), (updated.Text, updated.Length));
            Assert.Equal("hi", Assert.Single((await service.QueryAsync(new XQuery())).Items).Text);
        }

        [Fact]
        public async Task DtoServiceReportsAnUnavailableDatabase()
        {
            // file does not exist, so using it as a folder leaves SQLite nothing to open.
            using var services = Services(new MainDb(), connection: "Data Source=" + Path.Combine(file, "none.db"));
            using var scope = services.CreateScope();
            var service = ActivatorUtilities.CreateInstance<NoteService>(scope.ServiceProvider);
            var notes = new[] { new NoteDto { Id = 1, Text = "a" } };

            // Each of these calls reaches the database and fails with some exception.
            await Assert.ThrowsAnyAsync<Exception>(() => service.AddRangeAsync(notes));
            await Assert.ThrowsAnyAsync<Exception>(() => service.RemoveRangeAsync(notes));
            await Assert.ThrowsAnyAsync<Exception>(() => service.GetAllAsync());
            await Assert.ThrowsAnyAsync<Exception>(() => service.FindManyAsync(n => true));
        }

        [Fact]
        public void ReferencesAndCursorsRoundTrip()
        {
            // The text splits at underscores into ProvidedFor, ReferencedTo parsed as int, and
            // Index: Order, 42 and 3.
            var reference = "Order_42_3".FromXReference<int>();
            Assert.Equal(("Order", 42, 3), (reference.ProvidedFor, reference.ReferencedTo, reference.Index));
            Assert.Equal("Order_42_3", reference.ToXReferenceString());
            var ids = new List<XReference<Guid>> { new() { ProvidedFor = "Tag", ReferencedTo = Guid.NewGuid() }, new() { ProvidedFor = "Tag", ReferencedTo = Guid.NewGuid(), Index = 1 } };
            // A list of references is joined into one string and parsed back, keeping the
            // referenced Guids in order.
            Assert.Equal(ids.Select(r => r.ReferencedTo), ids.ToXReferenceString().ParseXReferenceList<Guid>().Select(r => r.ReferencedTo));

            Assert.Equal(7, XCursorHelper.FromCursor<int>(XCursorHelper.ToCursor(7)));
            // 1L << 40 is above the int range, so this checks that a long cursor is not narrowed.
            Assert.Equal(1L << 40, XCursorHelper.FromCursor<long>(XCursorHelper.ToCursor(1L << 40)));
            Assert.Equal(ids[0].ReferencedTo, XCursorHelper.FromCursor<Guid>(XCursorHelper.ToCursor(ids[0].ReferencedTo)));
            Assert.Equal("note-7", XCursorHelper.FromCursor<string>(XCursorHelper.ToCursor("note-7")));
        }

        [Fact]
        public void ADescriptorWithoutGenericArgumentsDoesNotStopTheOthers()
        {
            var db = new MainDb();
            // A bare XRepositoryDescriptor carries only its entity and no repository types; placed
            // first, it must not stop the later descriptors from registering, so Note still
            // resolves to NoteRepository.
            db.Repositories.Insert(0, new XRepositoryDescriptor().AddEntity<Note, int>());
            using var services = Services(db);
            using var scope = services.CreateScope();
            Assert.IsType<NoteRepository>(Repo<Note, int>(scope));
        }
    }
}
