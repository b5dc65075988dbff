/*
 * Starts the example push-service application once per test class and drives it over HTTP and real
 * SignalR client connections. Tests open connections on named hubs under push/, register a
 * one-shot listener for a client method before triggering it, and then check the arguments that
 * arrive. HTTP calls go through a helper that adds the X-PoweredBy header, an optional bearer
 * token and an optional requestID. Tokens come from a login call to a separate identity endpoint.
 * A last class uses a DispatchProxy that records arguments to check that a provided wrapper passes
 * its include builder on to the underlying provider.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore.Query;
using xIdentityModels.Constants;
using xIdentityModels.Models;
using xModels.Base;
using xPushService.Base;
using xPushService.Interfaces;
using xPushService.Providers;
using xTests.xAiApi;
using Xunit;

namespace xTests.xPushService
{
    /// <summary>
    /// Runs the built example (examples/xPushServiceExample, with its appsettings.json) on a free
    /// local port, with a temporary SQLite file.
    /// </summary>
    public sealed class XPushServiceExampleProcess : XAiApiProcess
    {
        /// <summary>
        /// A random name in the temp folder, so separate test runs do not share a database. The
        /// field is static so that Dispose can find the file again.
        /// </summary>
        private static readonly string DATABASE = Path.Combine(Path.GetTempPath(), $"xpse-{Guid.NewGuid():N}.db");

        /// <summary>
        /// The connection string is passed as a command-line override of the example's
        /// configuration.
        /// </summary>
        public XPushServiceExampleProcess() : base(Path.Combine("examples", "xPushServiceExample"), "xPushServiceExample",
            $"--DataServiceConfiguration:Databases:Main:ConnectionString \"Data Source={DATABASE}\"", "/") { }

        public override void Dispose()
        {
            base.Dispose();
            // The pattern also matches files whose names start with the database name, such as
            // SQLite journal files created beside it.
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(DATABASE) + "*")) File.Delete(file);
        }
    }

    /// <summary>
    /// Real SignalR clients on the example's hubs; tokens from the stand-in identity server.
    /// </summary>
    public class XPushServiceTests : IClassFixture<XPushServiceExampleProcess>, IAsyncLifetime
    {
        /// <summary>
        /// Client of the shared example process. Its base address is also the root for the hub
        /// URLs.
        /// </summary>
        private readonly HttpClient client;
        /// <summary>
        /// Every connection a test opens goes in this list, and DisposeAsync disposes all of them
        /// after the test.
        /// </summary>
        private readonly List<HubConnection> connections = new();

        public XPushServiceTests(XPushServiceExampleProcess example) => client = example.Client;

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            foreach (var connection in connections) await connection.DisposeAsync();
        }

        /// <summary>
        /// Connects to push/{route}. Without a token the provider yields null and the connection is
        /// anonymous.
        /// </summary>
        private async Task<HubConnection> Connect(string route, string token = null)
        {
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(client.BaseAddress, $"push/{route}"), o => o.AccessTokenProvider = () => Task.FromResult(token))
                .Build();
            // Tracked before StartAsync, so a connection that fails to start is still disposed.
            connections.Add(connection);
            await connection.StartAsync();
            return connection;
        }

        /// <summary>
        /// The arguments, read as strings, of the first call of the client method from now on.
        /// </summary>
        private static Task<object[]> Next(HubConnection connection, string method, int count = 2)
        {
            // Continuations run asynchronously, so the awaiting test code does not run inside the
            // SignalR receive callback.
            var received = new TaskCompletionSource<object[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Every argument is declared as a string. TrySetResult keeps only the first call and
            // ignores later ones. The handler only catches calls made after it is registered, so a
            // test must call Next before the action that pushes.
            connection.On(method, Enumerable.Repeat(typeof(string), count).ToArray(), args => { received.TrySetResult(args); return Task.CompletedTask; });
            // Fails the awaiting test with a timeout if nothing arrives within 10 s.
            return received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        private static async Task<string> Login(string userName, string password)
        {
            using var standIn = new HttpClient { BaseAddress = new Uri("https://localhost:5443/") };
            // Device is sent as an empty object. The token is read from the accessToken property
            // of the JSON reply, and a failed login throws.
            var login = await standIn.PostAsJsonAsync("Account/Login", new { UserSelectBy = userName, Password = password, Device = new { } });
            return (await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        }

        private Task<HttpResponseMessage> Send(HttpMethod method, string path, string token = null, object body = null, string requestId = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
            // Always sent. The last controller test shows that a request without this header gets
            // 401.
            request.Headers.Add("X-PoweredBy", "xai");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Carries a connection id so that the push for this write skips that connection.
            if (requestId != null) request.Headers.Add("requestID", requestId);
            return client.SendAsync(request);
        }

        /// <summary>
        /// Only the id and text of a pushed note are read.
        /// </summary>
        private record Pushed(int Id, string Text);

        /// <summary>
        /// The pushed note; entity hubs send PascalCase JSON, DTO hubs camelCase.
        /// </summary>
        private static Pushed Payload(object[] args) => JsonSerializer.Deserialize<Pushed>((string)args[0], JsonSerializerOptions.Web);

        /// <summary>
        /// Awaits the response, throws on a non-success status and parses the body as JSON.
        /// </summary>
        private static async Task<JsonElement> Read(Task<HttpResponseMessage> response) =>
            await (await response).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

        [Fact]
        public async Task EachRegisteredHubIsMappedUnderTheBaseRoute()
        {
            foreach (var route in new[] { "chat", "notes", "notedtos", "call" })
            {
                Assert.Equal(HubConnectionState.Connected, (await Connect(route)).State);
            }
            // An unknown hub name has no negotiate endpoint, so the POST returns 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/push/other/negotiate", null)).StatusCode);
        }

        [Fact]
        public async Task RelayHubsPassNoticesActionsAndChangesToTheOthersWithTheSenderId()
        {
            // b connects first and listens, so the NewConnection notice for a reaches it carrying
            // a's connection id.
            var b = await Connect("chat");
            var joined = Next(b, "NewConnection", 1);
            var a = await Connect("chat");
            var aId = a.ConnectionId;
            Assert.Equal(aId, (await joined)[0]);
            // A custom action is relayed to the other clients under its own name, with the payload
            // followed by the sender's id.
            var ping = Next(b, "ping");
            await a.InvokeAsync("SendCustomAction", "ping", "hi");
            Assert.Equal(new object[] { "hi", aId }, await ping);
            // When a stops, the hub tells the remaining client and passes the id of the connection
            // that left.
            var left = Next(b, "ConnectionClosed", 1);
            await a.StopAsync();
            Assert.Equal(aId, (await left)[0]);

            foreach (var route in new[] { "notes", "notedtos" })
            {
                (a, b) = (await Connect(route), await Connect(route));
                foreach (var action in new[] { "Add", "AddOrUpdate", "AddMany", "Update", "UpdateMany", "Delete", "DeleteMany" })
                {
                    var relayed = Next(b, action);
                    object note = new { id = 7, text = action };
                    // Actions whose names end in Many take an array, and the others take a single
                    // note.
                    await a.InvokeAsync(action, action.EndsWith("Many") ? new[] { note } : note);
                    var args = await relayed;
                    // The first relayed argument is a string containing the action name in quotes,
                    // and the second is the sender's id.
                    Assert.Contains($"\"{action}\"", (string)args[0]);
                    Assert.Equal(a.ConnectionId, args[1]);
                }
            }
        }

        /// <summary>
        /// /server/{kind} adds, updates and removes one note through the entity, DTO or plain
        /// provider; the removed row carries the stored update.
        /// </summary>
        [Theory]
        [InlineData("entity", "notes")]
        [InlineData("dto", "notedtos")]
        [InlineData("changes", "notes")]
        public async Task ProvidersStoreServerWritesAndPushThem(string kind, string route)
        {
            var listener = await Connect(route);
            // All three listeners are registered before the POST, because the add, update and
            // delete all happen within that one request.
            var pushes = new[] { "Add", "Update", "Delete" }.Select(action => Next(listener, action)).ToArray();
            // The reply is the removed row, so its text already has the update applied.
            var removed = await Read(client.PostAsJsonAsync($"/server/{kind}", new { text = kind }));
            var id = removed.GetProperty("id").GetInt32();
            Assert.Equal($"{kind} (updated)", removed.GetProperty("text").GetString());
            var payloads = (await Task.WhenAll(pushes)).Select(Payload).ToArray();
            Assert.All(payloads, p => Assert.Equal(id, p.Id));
            // The Add push has the original text, and the Update and Delete pushes both show the
            // updated text.
            Assert.Equal(new[] { kind, $"{kind} (updated)", $"{kind} (updated)" }, payloads.Select(p => p.Text));
            // The note is gone afterwards, so a GET by its id returns 204.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Get, $"/api/v1.0/Notes/{id}")).StatusCode);
        }

        [Fact]
        public async Task ControllersWriteAndPushWithRoleAndOwnershipRules()
        {
            var (user, admin) = (await Login("user", "User#1234"), await Login("admin", "Admin#1234"));
            // OwnedNotes pushes on the notedtos hub and uses Find/Many and Find/One paths instead
            // of FindMany and FindOne.
            foreach (var (path, route) in new[] { ("Notes", "notes"), ("NoteDtos", "notedtos"), ("OwnedNotes", "notedtos") })
            {
                var listener = await Connect(route);
                var pushed = Next(listener, "Add");
                var id = (await Read(Send(HttpMethod.Post, $"/api/v1.0/{path}", user, new { text = path, owner = "user" }))).GetProperty("id").GetInt32();
                Assert.Equal(id, Payload(await pushed).Id);
                // The filter is an expression string that matches on Text, escaped so it fits in
                // one path segment.
                var query = Uri.EscapeDataString($"Text == \"{path}\"");
                var found = await Read(Send(HttpMethod.Get, $"/api/v1.0/{path}/{(path == "OwnedNotes" ? "Find/Many" : "FindMany")}/{query}", user));
                Assert.Contains(id, found.EnumerateArray().Select(n => n.GetProperty("id").GetInt32()));
                var one = await Read(Send(HttpMethod.Get, $"/api/v1.0/{path}/{(path == "OwnedNotes" ? "Find/One" : "FindOne")}/{query}", user));
                Assert.Equal(id, one.GetProperty("id").GetInt32());
            }

            var mine = (await Read(Send(HttpMethod.Post, "/api/v1.0/OwnedNotes", user, new { text = "mine", owner = "user" }))).GetProperty("id").GetInt32();
            var theirs = (await Read(Send(HttpMethod.Post, "/api/v1.0/OwnedNotes", admin, new { text = "theirs", owner = "admin" }))).GetProperty("id").GetInt32();
            // user may not change or delete a row owned by admin. An anonymous delete of user's
            // own row is also refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Put, $"/api/v1.0/OwnedNotes/{theirs}", user, new { id = theirs, text = "x", owner = "user" })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Delete, $"/api/v1.0/OwnedNotes/{theirs}", user)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Delete, $"/api/v1.0/OwnedNotes/{mine}")).StatusCode);
            // The owner can update the row, and so can admin. Read throws if either PUT fails.
            await Read(Send(HttpMethod.Put, $"/api/v1.0/OwnedNotes/{mine}", user, new { id = mine, text = "mine+", owner = "user" }));
            await Read(Send(HttpMethod.Put, $"/api/v1.0/OwnedNotes/{mine}", admin, new { id = mine, text = "mine++", owner = "user" }));

            int[] Owned(JsonElement result) => result.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetInt32()).ToArray();
            // Query/Owned returns a page under items. For user, every row on the page is owned by
            // user, and admin's page includes admin's row.
            var userRows = await Read(Send(HttpMethod.Get, "/api/v1.0/OwnedNotes/Query/Owned?PageSize=100", user));
            Assert.Contains(mine, Owned(userRows));
            Assert.All(userRows.GetProperty("items").EnumerateArray(), i => Assert.Equal("user", i.GetProperty("owner").GetString()));
            Assert.Contains(theirs, Owned(await Read(Send(HttpMethod.Get, "/api/v1.0/OwnedNotes/Query/Owned?PageSize=100", admin))));
        }

        [Fact]
        public async Task ControllerWritesLeaveOutTheRequestIdConnectionAndNeedXPoweredBy()
        {
            var (sender, other) = (await Connect("notes"), await Connect("notes"));
            var atSender = Next(sender, "Add");
            var atOther = Next(other, "Add");
            // The first write names sender as the requesting connection, so only other receives
            // it.
            await Read(Send(HttpMethod.Post, "/api/v1.0/Notes", body: new { text = "first" }, requestId: sender.ConnectionId));
            await atOther;
            // sender's listener is still waiting. Because Next keeps only the first call, a
            // payload text of second shows that the first push never reached sender.
            await Read(Send(HttpMethod.Post, "/api/v1.0/Notes", body: new { text = "second" }));
            Assert.Equal("second", Payload(await atSender).Text);
            var unpowered = new HttpRequestMessage(HttpMethod.Post, "/api/v1.0/Notes") { Content = JsonContent.Create(new { text = "x" }) };
            // Without X-PoweredBy the same POST is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(unpowered)).StatusCode);
        }

        [Fact]
        public async Task IdleClientsWithTheDefaultKeepAliveStayConnected()
        {
            // The client pings after 15 s without a message of its own.
            var idle = await Connect("chat");
            // No message is sent during the wait, and the connection must still be connected
            // afterwards.
            await Task.Delay(TimeSpan.FromSeconds(12));
            Assert.Equal(HubConnectionState.Connected, idle.State);
        }

        [Fact]
        public async Task WebRTCSignalsReachTheirAddressees()
        {
            var (a, b, c) = (await Connect("call"), await Connect("call"), await Connect("call"));
            // c listens before a sends its offer to b. c's first Offer being to-c shows that the
            // offer to b went only to b.
            var offerAtC = Next(c, "Offer", 1);
            var offerAtB = Next(b, "Offer", 1);
            // Offer takes the payload and the target connection id, and the recipient gets only
            // the payload.
            await a.InvokeAsync("Offer", "to-b", b.ConnectionId);
            Assert.Equal("to-b", (await offerAtB)[0]);
            await a.InvokeAsync("Offer", "to-c", c.ConnectionId);
            Assert.Equal("to-c", (await offerAtC)[0]);

            var answers = new[] { b, c }.Select(x => Next(x, "Answer")).ToArray();
            // Answer has no target, so every other client on the hub gets the payload together
            // with a's id.
            await a.InvokeAsync("Answer", "sdp");
            Assert.All(await Task.WhenAll(answers), args => Assert.Equal(new object[] { "sdp", a.ConnectionId }, args));

            var candidateAtC = Next(c, "Candidate");
            var candidateAtB = Next(b, "Candidate");
            await a.InvokeAsync("Candidate", "to-c", c.ConnectionId);
            Assert.Equal(new object[] { "to-c", a.ConnectionId }, await candidateAtC);
            // A null target sends to all others. b's first Candidate being to-all shows that the
            // candidate addressed to c did not reach b.
            await a.InvokeAsync("Candidate", "to-all", null);
            Assert.Equal(new object[] { "to-all", a.ConnectionId }, await candidateAtB);
        }

        [Fact]
        public async Task HubCallerIdentityComesFromTheTokenClaims()
        {
            // Me returns the caller's claims as JSON: id, name, roles, gender and the enabled
            // flag.
            var me = await (await Connect("chat", await Login("user", "User#1234"))).InvokeAsync<JsonElement>("Me");
            Assert.Equal("22222222-2222-2222-2222-222222222222", me.GetProperty("userId").GetString());
            Assert.Equal("user", me.GetProperty("userName").GetString());
            Assert.Equal(new[] { "user" }, me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
            Assert.Equal((int)XGender.NotDefined, me.GetProperty("gender").GetInt32());
            Assert.True(me.GetProperty("isEnabled").GetBoolean());
            // An anonymous caller gets JSON null.
            Assert.Equal(JsonValueKind.Null, (await (await Connect("chat")).InvokeAsync<JsonElement>("Me")).ValueKind);
            // A JWT caller is read from the same raw claim names.
            me = await (await Connect("chat", await Login("jwtadmin", "JwtAdmin#1234"))).InvokeAsync<JsonElement>("Me");
            Assert.Equal(("33333333-3333-3333-3333-333333333333", "jwtadmin"), (me.GetProperty("userId").GetString(), me.GetProperty("userName").GetString()));
        }
    }

    public class RowHub : XBaseDtoHub<XBaseGuidIDEntity, XBaseGuidIDEntityDto, Guid>
    {
        public RowHub() : base(null) { }
    }

    public class RowProvided : XBaseProvided<XBaseGuidIDEntity, XBaseGuidIDEntityDto, Guid, RowHub>
    {
        public RowProvided(IXBaseDtoProvider<XBaseGuidIDEntity, XBaseGuidIDEntityDto, Guid, RowHub> provider) : base(provider) { }

        /// <summary>
        /// Both ownership checks return false, and the test below does not depend on them.
        /// </summary>
        public override bool IsOwned(XBaseGuidIDEntityDto item, XUserClaimsInfoDto userInfo) => false;

        public override bool IsOwned(XBaseGuidIDEntity item, XUserClaimsInfoDto userInfo) => false;
    }

    /// <summary>
    /// A provider that keeps the arguments of its last call and finds nothing.
    /// </summary>
    public class RecordingProvider : DispatchProxy
    {
        /// <summary>
        /// Arguments of the most recent call through the proxy, whatever method was called.
        /// </summary>
        public object[] Args { get; private set; }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            Args = args;
            // Every call returns a completed task holding a null DTO. This fits methods that
            // return a Task of the DTO type, such as the Get used below.
            return Task.FromResult<XBaseGuidIDEntityDto>(null);
        }
    }

    public class XBaseProvidedTests
    {
        [Fact]
        public async Task GetPassesTheIncludeBuilderOn()
        {
            // The proxy implements the provider interface on a RecordingProvider instance.
            var provider = DispatchProxy.Create<IXBaseDtoProvider<XBaseGuidIDEntity, XBaseGuidIDEntityDto, Guid, RowHub>, RecordingProvider>();
            Func<IQueryable<XBaseGuidIDEntity>, IIncludableQueryable<XBaseGuidIDEntity, object>> include = rows => null;
            await new RowProvided(provider).Get(Guid.NewGuid(), include);
            // The include delegate must arrive as the third argument of the provider call, as the
            // same reference.
            Assert.Same(include, ((RecordingProvider)(object)provider).Args[2]);
        }
    }
}
