/*
 * Runs the built example app as a separate process through an XAiApiProcess fixture shared by the
 * whole test class, with its own temporary SQLite file. Over HTTP the tests do REST create, read,
 * update, find and delete on two controllers, and query the seeded products through GraphQL. They
 * also check that the playground and voyager pages point at the GraphQL endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using xTests.xAiApi;
using Xunit;

namespace xTests.xDataServiceExample
{
    /// <summary>
    /// Runs the built example (examples/xDataServiceExample, with its appsettings.json) in
    /// Development on a free local port, with a temporary SQLite file.
    /// </summary>
    public sealed class XDataServiceExampleProcess : XAiApiProcess
    {
        /// <summary>
        /// Static, so the constructor's argument and Dispose name the same file.
        /// </summary>
        private static readonly string DATABASE = Path.Combine(Path.GetTempPath(), $"xdse-{Guid.NewGuid():N}.db");

        public XDataServiceExampleProcess() : base(Path.Combine("examples", "xDataServiceExample"), "xDataServiceExample",
            $"--environment Development --DataServiceConfiguration:Databases:Main:ConnectionString \"Data Source={DATABASE}\"", "/api/v1.0/Products") { }

        public override void Dispose()
        {
            base.Dispose();
            // The base dispose runs first so the process has let go of the database; the wildcard
            // also removes side files that start with the same name, such as SQLite's journal,
            // -wal and -shm files.
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(DATABASE) + "*")) File.Delete(file);
        }
    }

    public class XDataServiceExampleTests : IClassFixture<XDataServiceExampleProcess>
    {
        private readonly HttpClient client;

        /// <summary>
        /// The fixture's client is shared, so every test here talks to the same running process and
        /// database.
        /// </summary>
        public XDataServiceExampleTests(XDataServiceExampleProcess example) => client = example.Client;

        /// <summary>
        /// The DTO service answers through ProductProfile, whose map also fills Label.
        /// </summary>
        [Theory]
        [InlineData("Products")]
        [InlineData("ProductDtos")]
        public async Task ControllerAddsReadsUpdatesFindsAndRemoves(string controller)
        {
            var path = $"/api/v1.0/{controller}";
            // A unique name keeps the find queries below from matching rows left by other tests in
            // the shared database.
            var name = $"{controller}-{Guid.NewGuid():N}";
            // EnsureSuccessStatusCode throws on any non-2xx answer, so each call through Read also
            // checks the status.
            async Task<JsonElement> Read(HttpResponseMessage response) => await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

            var id = (await Read(await client.PostAsJsonAsync(path, new { name }))).GetProperty("id").GetInt32();
            Assert.Equal(name, (await Read(await client.GetAsync($"{path}/{id}"))).GetProperty("name").GetString());
            var updated = await Read(await client.PutAsJsonAsync($"{path}/{id}", new { name = name + "+" }));
            Assert.Equal(name + "+", updated.GetProperty("name").GetString());
            // Only the DTO controller returns a label; for id 5 and the name "ProductDtos-abc+" it
            // is "#5 ProductDtos-abc+", while for Products a missing or null label both compare as
            // null.
            Assert.Equal(controller == "ProductDtos" ? $"#{id} {name}+" : null, updated.TryGetProperty("label", out var label) ? label.GetString() : null);
            // The filter expression is escaped so its spaces, quotes and "==" fit into a single
            // path segment.
            var query = Uri.EscapeDataString($"Name == \"{name}+\"");
            var found = await Read(await client.GetAsync($"{path}/FindOne/{query}"));
            Assert.Equal(id, found.GetProperty("id").GetInt32());
            // FindMany must return exactly one row, the one just updated.
            Assert.Equal(id, Assert.Single((await Read(await client.GetAsync($"{path}/FindMany/{query}"))).EnumerateArray()).GetProperty("id").GetInt32());
            // softDelete=false removes the row outright; the GET after it answers 204 NoContent.
            await Read(await client.DeleteAsync($"{path}/{id}?softDelete=false"));
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"{path}/{id}")).StatusCode);
        }

        [Fact]
        public async Task GraphQLQueryAnswersTheSeededRows()
        {
            // One request asks for the list and both find fields at once.
            var response = await client.PostAsJsonAsync("/graphql/products", new { query = "{ products { id name } findProduct(searchQuery:\"Pear\") { name } findProducts(searchQuery:\"Apple\") { name } }" });
            var data = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
            // Subset allows other rows in the table as long as Apple and Pear are among them.
            Assert.Subset(data.GetProperty("products").EnumerateArray().Select(r => r.GetProperty("name").GetString()).ToHashSet(), new HashSet<string> { "Apple", "Pear" });
            Assert.Equal("Pear", data.GetProperty("findProduct").GetProperty("name").GetString());
            // Exactly one row may match "Apple".
            Assert.Equal("Apple", Assert.Single(data.GetProperty("findProducts").EnumerateArray()).GetProperty("name").GetString());
        }

        [Theory]
        [InlineData("/ui/playground", "endpoint: \"/graphql/products\"")]
        [InlineData("/ui/voyager", "fetch(\"/graphql/products\"")]
        public async Task ExplorerPageLoadsAndNamesTheQueryEndpoint(string page, string endpoint)
        {
            // The explorer page's HTML must contain the endpoint it sends queries to.
            Assert.Contains(endpoint, await client.GetStringAsync(page));
        }
    }
}
