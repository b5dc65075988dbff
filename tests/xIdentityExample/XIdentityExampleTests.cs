using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using xTests.xAiApi;

namespace xTests.xIdentityExample
{
    /// <summary>
    /// Runs the built example host (examples/xIdentityExample) and a relay target (HttpListener on a
    /// free loopback port) that answers each request with a JSON echo of it, or with its own body and
    /// content type for an html body: 201 for a POST, 200 otherwise, header X-Target.
    /// </summary>
    public sealed class XIdentityExampleHost : XAiApiProcess
    {
        private readonly HttpListener target = new();
        public string TargetUrl { get; }

        public XIdentityExampleHost() : base(Path.Combine("examples", "xIdentityExample"), "xIdentityExample", "", "/")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TargetUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            target.Prefixes.Add(TargetUrl);
            target.Start();
            _ = Echo();
        }

        private async Task Echo()
        {
            while (target.IsListening)
            {
                var context = await target.GetContextAsync();
                var request = context.Request;
                using var input = new MemoryStream();
                await request.InputStream.CopyToAsync(input);
                var html = request.ContentType?.StartsWith("text/html") == true;
                var reply = html ? input.ToArray() : JsonSerializer.SerializeToUtf8Bytes(new { method = request.HttpMethod,
                    url = request.Url.PathAndQuery, auth = request.Headers["Authorization"], type = request.ContentType,
                    body = System.Text.Encoding.UTF8.GetString(input.ToArray()) });
                context.Response.StatusCode = request.HttpMethod == "POST" ? 201 : 200;
                context.Response.ContentType = html ? request.ContentType : "application/json";
                context.Response.ContentLength64 = reply.Length;
                context.Response.AddHeader("X-Target", "echo");
                await context.Response.OutputStream.WriteAsync(reply);
                context.Response.Close();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            target.Close();
        }
    }

    /// <summary>
    /// Needs the stand-in identity server; users are those of stubs/xIdentityServerStub/appsettings.json.
    /// Routes of examples/xIdentityExample/appsettings.json: "/proxy" asks for X-PoweredBy "xai",
    /// "/secure" for scope XAPI.read and role admin or journalist.
    /// </summary>
    public class XIdentityExampleTests : IClassFixture<XIdentityExampleHost>
    {
        private readonly HttpClient client;
        private readonly string target;
        private static readonly HttpClient standIn = new() { BaseAddress = new Uri("https://localhost:5443/") };

        public XIdentityExampleTests(XIdentityExampleHost host)
        {
            client = host.Client;
            target = Uri.EscapeDataString(host.TargetUrl + "echo");
        }

        private static async Task<JsonObject> StandIn(string path, object body, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);
            return (await (await standIn.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonNode>()) as JsonObject;
        }

        private static async Task<string> Token(string userName, string password) =>
            (string)(await StandIn("Account/Authenticate", new { UserSelectBy = userName, Password = password }))["accessToken"];

        private Task<HttpResponseMessage> Send(string path, string token = null, string poweredBy = null, HttpContent content = null)
        {
            var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, path) { Content = content };
            request.Headers.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);
            if (poweredBy != null) request.Headers.Add("X-PoweredBy", poweredBy);
            return client.SendAsync(request);
        }

        [Fact]
        public async Task ProxyRelaysGetAndPostWithBodyToTheTarget()
        {
            var address = await client.GetStringAsync("/proxy-url?url=" + Uri.EscapeDataString(Uri.UnescapeDataString(target) + "?a=1"));
            var get = await Send(new Uri(address).PathAndQuery + "?b=%2B1", poweredBy: "xai");
            var post = await Send("/proxy/" + target, poweredBy: "xai", content: JsonContent.Create(new { name = "x" }));
            Assert.Equal((HttpStatusCode.OK, HttpStatusCode.Created), (get.StatusCode, post.StatusCode));
            Assert.Equal("echo", post.Headers.GetValues("X-Target").Single());
            var (echoGet, echoPost) = (await get.Content.ReadFromJsonAsync<JsonElement>(), await post.Content.ReadFromJsonAsync<JsonElement>());
            Assert.Equal("GET /echo?a=1&b=%2B1", echoGet.GetProperty("method") + " " + echoGet.GetProperty("url"));
            Assert.Equal("{\"name\":\"x\"}", echoPost.GetProperty("body").GetString());
            Assert.StartsWith("application/json", echoPost.GetProperty("type").GetString());
            // Text in another charset comes back byte for byte.
            var latin1 = System.Text.Encoding.Latin1.GetBytes("<p>café</p>");
            var page = new ByteArrayContent(latin1) { Headers = { ContentType = MediaTypeHeaderValue.Parse("text/html; charset=iso-8859-1") } };
            Assert.Equal(latin1, await (await Send("/proxy/" + target, poweredBy: "xai", content: page)).Content.ReadAsByteArrayAsync());
            // An endpoint that throws (an invalid address for /proxy-url) fails through the refresher.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("/proxy-url?url=abc")).StatusCode);
        }

        [Theory]
        [InlineData("/proxy/", null, null)]       // X-PoweredBy missing
        [InlineData("/proxy/", "other", null)]    // X-PoweredBy wrong
        [InlineData("/secure/", null, "agent")]   // scope manage, not XAPI.read
        [InlineData("/secure/", null, "user")]    // scope XAPI.read, role user
        [InlineData("/secure/", null, "foreign")] // scope XAPI.read, role journalist, but a JWT for another API
        public async Task ProxyRefusesCallsThatFailTheRouteRules(string route, string poweredBy, string user)
        {
            var token = user == null ? null : await Token(user, char.ToUpper(user[0]) + user[1..] + "#1234");
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(route + target, token, poweredBy)).StatusCode);
        }

        /// <summary>
        /// A JWT role claim is typed ClaimTypes.Role; a new user gets the roles user, journalist, so
        /// the allowed role is not the first.
        /// </summary>
        [Fact]
        public async Task SecureRouteAcceptsAnAllowedRoleOfAnyTokenKindAndPosition()
        {
            var name = "proxy" + Guid.NewGuid().ToString("N")[..8];
            var action = (string)(await StandIn("Account/RequestRegistration", new { FirstName = "Pat", LastName = "Proxy" }))["token"];
            await StandIn("Account/AddAccountInfo", new { UserName = name, Password = "Proxy#1234", ActionToken = action });
            await StandIn("Account/FinishRegistration", new { Password = "Proxy#1234", ActionToken = action });
            await StandIn("Account/Profile/Update/" + name, new { Roles = new[] { "user", "journalist" } }, await Token("admin", "Admin#1234"));
            foreach (var token in new[] { await Token("jwtadmin", "JwtAdmin#1234"), await Token(name, "Proxy#1234") })
            {
                Assert.Equal(HttpStatusCode.OK, (await Send("/secure/" + target, token)).StatusCode);
            }
        }

        /// <summary>
        /// The stand-in revokes the old access token on a refresh, so the 200 of "/secure" also shows
        /// that authentication saw the new one; the client gets it in the response and goes on with it.
        /// The spent token sent again is not refreshed a second time.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task RefresherRenewsStoredTokensOnlyWithinTheirRefreshWindow(bool expiring)
        {
            var tokens = await StandIn("Account/Authenticate", new { UserSelectBy = "admin", Password = "Admin#1234" });
            if (expiring) tokens["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60;
            Assert.True(await (await client.PostAsJsonAsync("/tokens", tokens)).Content.ReadFromJsonAsync<bool>());
            var response = await Send("/secure/" + target, (string)tokens["accessToken"]);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var auth = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("auth").GetString();
            Assert.StartsWith("Bearer ", auth);
            Assert.Equal(expiring, auth != "Bearer " + tokens["accessToken"]);
            Assert.Equal(expiring ? auth : null, response.Headers.TryGetValues("Authorization", out var sent) ? sent.Single() : null);
            Assert.Equal(HttpStatusCode.OK, (await Send("/secure/" + target, auth[7..])).StatusCode);
            // A spent pair has left the store, so its token goes on as it is and is refused.
            var again = await Send("/secure/" + target, (string)tokens["accessToken"]);
            Assert.Equal(expiring ? HttpStatusCode.Unauthorized : HttpStatusCode.OK, again.StatusCode);
        }
    }
}
