using System.Text;
using System.Text.Json;
using GraphQL;
using GraphQL.SystemTextJson;
using GraphQL.Types;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using xDataService.Configuration;
using xDataService.DI;
using xDataService.Extensions;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Mongo;
using xDataService.Providers;
using xModels.Base;
using xModels.Dtos;
using xTests.xDataService;
using Xunit;

namespace xTests.xDataServiceMongo
{
    /// <summary>
    /// Songs() sets Year to 1990 plus the position of the title, which the find and query tests
    /// rely on.
    /// </summary>
    public class Song : XBaseEntity<string>
    {
        public string Title { get; set; }
        public int Year { get; set; }
    }

    public class SongRepository : XBaseMongoRepository<Song, string>
    {
        public SongRepository(XDataServiceConfiguration configuration, IXKeyGenerator<Song, string> keyGenerator, IXBaseRepositoryEvents<Song> events)
            : base(configuration.Databases["Songs"], configuration, "songs", keyGenerator, events) { }
    }

    /// <summary>
    /// Carries only Title besides the base DTO's members; the update test sends it without an Id.
    /// </summary>
    public class SongDto : XBaseEntityDto<string>
    {
        public string Title { get; set; }
    }

    public class SongService : XBaseRepositoryService<Song, SongDto, string>
    {
        public SongService(IXBaseRepository<Song, string> repository) : base(repository) { }
    }

    public class SongEvents : XBaseRepositoryEvents<Song> { }

    /// <summary>
    /// Adds no fields; the GraphQL test requests only id.
    /// </summary>
    public class SongGraph : XBaseGraphObjectType<Song, string> { }

    public class SongTypeHelper : XBaseGraphQLTypeHelper<Song, string>
    {
        public SongTypeHelper(XDataServiceConfiguration configuration) : base(configuration) { }
        public override string GetInQueryCollectionName() => "songs";
        public override string GetInQuerySingleName() => "song";
        public override string GetGraphQLFindSearchProperty() => nameof(Song.Title);
    }

    /// <summary>
    /// IdGraphType is the key's GraphQL type here, where the int-keyed Note uses IntGraphType.
    /// </summary>
    public class SongQuery : XBaseGraphQLQuery<Song, string, SongGraph, IdGraphType>
    {
        public SongQuery(XDataServiceConfiguration configuration, IXBaseRepository<Song, string> repository, IXBaseGraphQLTypeHelper<Song, string> helper)
            : base(configuration, repository, helper) { }
    }

    public class SongSchema : Schema
    {
        public SongSchema(IServiceProvider services) : base(services) => Query = services.GetRequiredService<SongQuery>();
    }

    // NoteContext only routes AddXDatabase into the MongoDB branch of AddXDbContext.
    public class SongDb : XDatabaseDescriptor<NoteContext>
    {
        public SongDb() : base("Songs", new List<XRepositoryDescriptor>
        {
            new XMongoRepositoryDescriptor<Song, string, IXKeyGenerator<Song, string>, XStringKeyGenerator<Song>, IXBaseRepositoryEvents<Song>, SongEvents,
                SongGraph, IdGraphType, SongQuery, IXBaseGraphQLTypeHelper<Song, string>, SongTypeHelper, SongSchema,
                IXBaseRepository<Song, string>, SongRepository>()
        }) => ConventionPacks = new ConventionPack { new CamelCaseElementNameConvention() };
    }

    public class XDataServiceMongoTests
    {
        /// <summary>
        /// Stays 0 until the first Services call; Interlocked.Exchange sets it to 1 and returns the
        /// old value, so only one caller sees 0 even when tests run in parallel.
        /// </summary>
        private static int registered;

        // Each call gets its own database on the stand-in (127.0.0.1:27017), so state left by other
        // runs does not matter.
        private static IXBaseRepository<Song, string> Repository() => Services().GetRequiredService<IXBaseRepository<Song, string>>();

        private static IServiceProvider Services()
        {
            // Each call names a database "t" followed by 32 hex digits of a new Guid.
            var json = "{\"DataServiceConfiguration\":{\"EnableSoftDelete\":true,\"PagingConfiguration\":{\"MinAvailablePageSize\":1},\"Databases\":{\"Songs\":{\"Provider\":\"MongoDB\",\"ConnectionString\":\"Uri=mongodb://127.0.0.1:27017;Database=t" + Guid.NewGuid().ToString("N") + "\"}}}}";
            var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
            var database = new SongDb();
            // BSON class maps are process-wide and can be registered once, so only the first call
            // goes through the MongoDB branch of AddXDbContext.
            if (Interlocked.Exchange(ref registered, 1) == 1)
                database.Context = null;
            var services = new ServiceCollection().AddLogging();
            services.AddXDatabase(configuration, database);
            // Services come from a scope's provider so scoped registrations can be resolved.
            return services.BuildServiceProvider().CreateScope().ServiceProvider;
        }

        /// <summary>
        /// For example, Songs("Red", "Green") gives Red from 1990 and Green from 1991.
        /// </summary>
        private static Song[] Songs(params string[] titles) => titles.Select((t, i) => new Song { Title = t, Year = 1990 + i }).ToArray();

        [Fact]
        public async Task AddsWithGeneratedKeysAndReadsBack()
        {
            var repository = Repository();
            var added = await repository.AddAsync(new Song { Title = "Blue" });
            await repository.AddRangeAsync(Songs("Red", "Green"));

            // The string key generator produces Guid text for songs added without an Id.
            Assert.True(Guid.TryParse(added.Id, out _));
            Assert.Equal("Blue", (await repository.GetAsync(added.Id)).Title);
            // Results are sorted before comparing, since the order the database returns is not
            // part of the check.
            Assert.Equal(new[] { "Blue", "Green", "Red" }, (await repository.GetAllAsync()).Select(s => s.Title).Order());
            Assert.Equal(3, await repository.CountAsync());
            // The conventions shape the base entity's members too.
            Assert.Equal("deleted", BsonClassMap.LookupClassMap(typeof(XBaseEntity<string>)).GetMemberMap(nameof(Song.Deleted)).ElementName);

            // A refused write reaches the caller and is not sent again with the next one.
            await Assert.ThrowsAsync<MongoBulkWriteException<Song>>(() => repository.AddAsync(new Song { Id = added.Id, Title = "Twin" }));
            Assert.NotNull(await repository.AddAsync(new Song { Title = "Next" }));
        }

        [Fact]
        public async Task AQueryableEnumeratesThroughTheCursorAdapterOnce()
        {
            // Wraps an in-memory queryable, with null as the second argument, so the adapter is
            // tested without a server; the titles come back in their original order.
            var songs = new XMongoQueryable<Song, string>(Songs("Red", "Blue", "Green").AsQueryable(), null);
            Assert.Equal(new[] { "Red", "Blue", "Green" }, await XMongoDbExtensions.ToAsyncEnumerable(songs).Select(s => s.Title).ToArrayAsync());
        }

        [Fact]
        public async Task UpdatesAndAddsOrUpdates()
        {
            var repository = Repository();
            var song = await repository.AddAsync(new Song { Title = "Blue" });
            song.Title = "Navy";

            // A non-null result means the update was saved.
            Assert.NotNull(await repository.UpdateAsync(song.Id, song));
            // An unchanged replacement still counts as saved.
            Assert.NotNull(await repository.AddOrUpdateAsync(song));
            // A song without an Id is added with a generated key.
            var added = await repository.AddOrUpdateAsync(new Song { Title = "Teal" });

            Assert.Equal("Navy", (await repository.GetAsync(song.Id)).Title);
            Assert.Equal("Teal", (await repository.GetAsync(added.Id)).Title);

            // A DTO without an Id updates the document named by the id.
            Assert.NotNull(await new SongService(repository).UpdateAsync(song.Id, new SongDto { Title = "Cyan" }));
            Assert.Equal("Cyan", (await repository.GetAsync(song.Id)).Title);
        }

        [Fact]
        public async Task RemovesSoftAndHardAndTellsWhetherItExists()
        {
            var repository = Repository();
            var soft = await repository.AddAsync(new Song { Title = "Soft" });
            var hard = await repository.AddAsync(new Song { Title = "Hard" });

            // With no softDelete argument the record stays stored, flagged Deleted, as the checks
            // below show.
            Assert.NotNull(await repository.RemoveAsync(soft.Id));
            Assert.NotNull(await repository.RemoveAsync(hard.Id, softDelete: false));

            // IsExistsAsync leaves out soft-deleted records by default; ignoreSoftDeleteds: false
            // includes them.
            Assert.False(await repository.IsExistsAsync(soft.Id));
            Assert.True((await repository.GetAsync(soft.Id, ignoreSoftDeleteds: false)).Deleted);
            // The hard-removed record is gone even when soft-deleted records are included.
            Assert.False(await repository.IsExistsAsync(hard.Id, ignoreSoftDeleteds: false));

            // Adding the soft-deleted record again replaces it rather than inserting a duplicate.
            soft.Deleted = false;
            Assert.NotNull(await repository.AddOrUpdateAsync(soft));
            Assert.True(await repository.IsExistsAsync(soft.Id));
        }

        [Fact]
        public async Task FindsByPredicate()
        {
            var repository = Repository();
            await repository.AddRangeAsync(Songs("Red", "Blue", "Green"));

            // Years are Red 1990, Blue 1991, Green 1992, so Year > 1991 matches only Green.
            Assert.Equal("Green", (await repository.FindOneAsync(s => s.Year > 1991)).Title);
            // Year < 1992 matches Red and Blue; descending by Year puts Blue first.
            var found = await repository.FindManyAsync(s => s.Year < 1992, orderBuilder: q => q.OrderByDescending(s => s.Year));
            Assert.Equal(new[] { "Blue", "Red" }, found.Select(s => s.Title));
        }

        [Fact]
        public async Task QueriesWithFilterSortAndPage()
        {
            var repository = Repository();
            await repository.AddRangeAsync(Songs("Rock", "Jazz", "Rose", "Bronze", "Soul"));

            // "ro" matches Rock, Rose and Bronze regardless of case; sorted descending by Title
            // they are Rose, Rock, Bronze, so page 2 of size 2 holds only Bronze.
            var page = await repository.QueryAsync(new XQuery { Filter = "ro", SortBy = "Title", IsAscending = false, PageSize = 2, Page = 2 });

            Assert.Equal(new[] { "Bronze" }, page.Items.Select(s => s.Title));
            // 5 songs in all, 3 matching; pages are 5 / 2 rounded up = 3 and 3 / 2 rounded up = 2.
            Assert.Equal((5, 3, 3, 2), (page.TotalItems, page.TotalFilteredItems, page.TotalPages, page.TotalFilteredPages));
        }

        [Fact]
        public async Task GraphQLFindFieldsAnswerTheMatchingSongs()
        {
            var services = Services();
            var repository = services.GetRequiredService<IXBaseRepository<Song, string>>();
            // Two songs share the title Teal, so the single find may return either of them and the
            // many find must return both.
            await repository.AddRangeAsync(Songs("Teal", "Blue", "Teal"));

            var result = await new DocumentExecuter().ExecuteAsync(o =>
            {
                o.Schema = services.GetRequiredService<SongSchema>();
                o.Query = "{ findSong(searchQuery:\"Teal\") { id } findSongs(searchQuery:\"Teal\") { id } }";
                // The resolvers take the repository from these request services, which is the same
                // scope the test added the songs through.
                o.RequestServices = services;
            });
            // The result is serialized to JSON and parsed again so it can be read through
            // JsonElement.
            var data = JsonDocument.Parse(new GraphQLSerializer().Serialize(result)).RootElement.GetProperty("data");

            // The ids of every Teal song, read straight from the repository and sorted, are the
            // expected answer.
            var teals = (await repository.FindManyAsync(s => s.Title == "Teal")).Select(s => s.Id).Order();
            Assert.Contains(data.GetProperty("findSong").GetProperty("id").GetString(), teals);
            Assert.Equal(teals, data.GetProperty("findSongs").EnumerateArray().Select(s => s.GetProperty("id").GetString()).Order());
        }
    }
}
