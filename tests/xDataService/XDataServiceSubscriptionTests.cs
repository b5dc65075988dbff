/*
 * Tests GraphQL subscriptions on top of the repository layer. It defines a subscription subclass
 * for Note, a schema that sets both Query and Subscription, a database descriptor that registers
 * that schema, and a REST controller whose writes should reach subscribers. The first test only
 * checks that event types for two entity types can be initialized in one schema. The second starts
 * a real web host on SQLite and subscribes over a WebSocket with graphql-transport-ws. It then
 * drives add, update, remove and add-many through REST and compares each subscription's payload.
 * Note, NoteGraph, NoteQuery and the other Note types come from XDataServiceTests.cs in this
 * namespace.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using GraphQL.Types;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using xCommons.Configurations;
using xCommons.Extensions;
using xCommons.Providers;
using xDataService.Controllers;
using xDataService.DI;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using Xunit;

namespace xTests.xDataService
{
    // The caller's side of a subscription: its subclass, a schema that sets it, and the REST controller.
    public class NoteSubscription : XBaseGraphQLSubscription<Note, int, NoteGraph>
    {
        /// <summary>
        /// Subscriptions are built on the repository events passed in here; SubscribedNoteSchema
        /// supplies them from the container.
        /// </summary>
        public NoteSubscription(IXBaseRepositoryEvents<Note> events) : base(events) { }
    }

    public class SubscribedNoteSchema : Schema
    {
        public SubscribedNoteSchema(IServiceProvider services) : base(services)
        {
            Query = services.GetRequiredService<NoteQuery>();
            // The subscription root is created with new rather than resolved, so only its events
            // dependency has to be registered.
            Subscription = new NoteSubscription(services.GetRequiredService<IXBaseRepositoryEvents<Note>>());
        }
    }

    /// <summary>
    /// Differs from MainDb only in naming SubscribedNoteSchema, so the GraphQL endpoint built from
    /// it has a Subscription root as well as a Query root.
    /// </summary>
    public class SubscribedDb : XDatabaseDescriptor<NoteContext>
    {
        public SubscribedDb() : base("Main", new List<XRepositoryDescriptor>
        {
            new XEFRepositoryDescriptor<Note, int, IXKeyGenerator<Note, int>, XIntKeyGenerator<Note>, IXBaseRepositoryEvents<Note>, NoteEvents,
                NoteGraph, IntGraphType, NoteQuery, IXBaseGraphQLTypeHelper<Note, int>, NoteTypeHelper, SubscribedNoteSchema,
                IXBaseRepository<Note, int>, NoteRepository, NoteContext>()
        }) { }
    }

    /// <summary>
    /// Serves the REST calls the subscription test makes under /api/v1.0/Notes; every action comes
    /// from the base controller.
    /// </summary>
    public class NotesController : XBaseRepositoryController<Note, int>
    {
        public NotesController(ILogger<XBaseRepositoryController<Note, int>> logger, XAppConfiguration appConfiguration, XValidationProvider validationProvider, IXBaseRepository<Note, int> repository)
            : base(logger, appConfiguration, validationProvider, repository) { }
    }

    public class XDataServiceSubscriptionTests
    {
        [Fact]
        public void EventTypesOfTwoEntitiesShareASchema()
        {
            // The object is used as the Query root because a schema needs one; the test is about
            // the field types registered on it.
            var root = new ObjectGraphType { Name = "Subscription" };
            root.Field<XBaseGraphQLEventType<Note, int, NoteGraph>>("note");
            // A second entity with a Guid key shares the schema with Note's event types.
            root.Field<XBaseGraphQLEventType<Tag, Guid, Graph<Tag, Guid>>>("tag");
            root.Field<XBaseGraphQLManyEventType<Note, int, NoteGraph>>("notes");
            root.Field<XBaseGraphQLManyEventType<Tag, Guid, Graph<Tag, Guid>>>("tags");
            // The test passes if building the schema does not throw; there are no assertions.
            new Schema { Query = root }.Initialize();
        }

        /// <summary>
        /// Built like examples/xDataServiceExample, on SQLite, with the Singleton lifetime that
        /// subscriptions need; a graphql-transport-ws client on "/graphql" gets each REST change.
        /// </summary>
        [Fact]
        public async Task SubscribersReceiveTheRestChanges()
        {
            // A unique temp file per run, so parallel or earlier runs never share a database; it
            // is deleted at the end.
            var file = Path.Combine(Path.GetTempPath(), $"xds-{Guid.NewGuid():N}.db");
            var builder = WebApplication.CreateBuilder();
            // Both keys sit under the database name "Main", the same name SubscribedDb passes to
            // its base.
            builder.Configuration["DataServiceConfiguration:Databases:Main:Provider"] = "SQLite";
            builder.Configuration["DataServiceConfiguration:Databases:Main:ConnectionString"] = "Data Source=" + file;
            builder.Services.AddXCommons();
            builder.Services.AddXAppConfiguration(builder.Configuration);
            builder.Services.AddXApiV1Versioning();
            // The controller lives in the test assembly, so it is added as an application part to
            // be discovered.
            builder.Services.AddControllers().AddApplicationPart(typeof(NotesController).Assembly);
            var db = new SubscribedDb();
            builder.Services.AddXDatabase(builder.Configuration, db, ServiceLifetime.Singleton);
            await using var app = builder.Build();
            // Port 0 lets the OS choose a free port; the real address is read from app.Urls once
            // StartAsync has bound it.
            app.Urls.Add("http://127.0.0.1:0");
            // WebSockets middleware is added before UseXDatabase so the GraphQL endpoint it maps
            // can accept the WebSocket upgrade.
            app.UseWebSockets();
            app.UseXDatabase(db);
            app.MapControllers();
            await app.StartAsync();
            var address = app.Urls.First();
            using var client = new HttpClient { BaseAddress = new Uri(address) };

            using var socket = new ClientWebSocket();
            socket.Options.AddSubProtocol("graphql-transport-ws");
            await socket.ConnectAsync(new Uri(address.Replace("http", "ws") + "/graphql"), default);
            // Each message is sent as one complete text frame of UTF-8 JSON.
            async Task Send(object message) => await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
            // Reads frames until EndOfMessage and joins them, so a message longer than the
            // 4096-byte buffer still parses; each read gets its own 10-second cancellation, so a
            // missing event fails the test instead of hanging it.
            async Task<JsonElement> Receive()
            {
                using var stream = new MemoryStream();
                var buffer = new byte[4096];
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token);
                    stream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return JsonSerializer.Deserialize<JsonElement>(stream.ToArray());
            }
            // The protocol requires connection_init and a connection_ack before any subscribe
            // message.
            await Send(new { type = "connection_init" });
            Assert.Equal("connection_ack", (await Receive()).GetProperty("type").GetString());
            // Each subscription uses its field name as its id, so incoming messages can be matched
            // back to the field.
            var fields = new[] { "addEvent", "updateEvent", "removeEvent", "addManyEvent" };
            foreach (var field in fields)
            {
                // Doubled braces escape the interpolation; for addEvent the query reads
                // "subscription { addEvent { model { id text } } }".
                await Send(new { id = field, type = "subscribe", payload = new { query = $"subscription {{ {field} {{ model {{ id text }} }} }}" } });
            }

            // The REST writes come only after every subscribe has been sent; the id from the add
            // response is used in the later calls and assertions.
            var id = (await (await client.PostAsJsonAsync("/api/v1.0/Notes", new { text = "a" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
            (await client.PutAsJsonAsync($"/api/v1.0/Notes/{id}", new { text = "b" })).EnsureSuccessStatusCode();
            (await client.DeleteAsync($"/api/v1.0/Notes/{id}")).EnsureSuccessStatusCode();
            (await client.PostAsJsonAsync("/api/v1.0/Notes/AddMany", new { items = new[] { new { text = "c" }, new { text = "d" } } })).EnsureSuccessStatusCode();

            var received = new Dictionary<string, string>();
            // Messages of different subscriptions may arrive in any order, so they are collected
            // by id until there is one per field.
            while (received.Count < fields.Length)
            {
                var message = await Receive();
                // Every message must be a "next"; an error or complete message fails here.
                Assert.Equal("next", message.GetProperty("type").GetString());
                received[message.GetProperty("id").GetString()] = message.GetProperty("payload").GetProperty("data").ToString();
            }
            Assert.Equal($"{{\"addEvent\":{{\"model\":{{\"id\":{id},\"text\":\"a\"}}}}}}", received["addEvent"]);
            Assert.Equal($"{{\"updateEvent\":{{\"model\":{{\"id\":{id},\"text\":\"b\"}}}}}}", received["updateEvent"]);
            // The remove event carries the entity as last stored, with the text "b" from the
            // update.
            Assert.Equal($"{{\"removeEvent\":{{\"model\":{{\"id\":{id},\"text\":\"b\"}}}}}}", received["removeEvent"]);
            // The add-many event holds an array; the two new rows take the next keys, id + 1 and
            // id + 2.
            Assert.Equal($"{{\"addManyEvent\":{{\"model\":[{{\"id\":{id + 1},\"text\":\"c\"}},{{\"id\":{id + 2},\"text\":\"d\"}}]}}}}", received["addManyEvent"]);
            // The host is stopped before the database file is deleted.
            await app.StopAsync();
            File.Delete(file);
        }
    }
}
