/*
 * Runs the xAiApi program as a separate dotnet process and tests it over HTTP. XAiApiProcess is an
 * xUnit class fixture: it picks a free loopback port, starts the built dll from the matching bin
 * folder, polls until the ready path answers, and hands its HttpClient to XAiApiTests. One
 * instance serves every test of the class, and disposing it kills the process tree. Most tests
 * need only the running program, while the token test also logs in at the identity server at
 * STAND_IN to get bearer tokens.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace xTests.xAiApi
{
    /// <summary>
    /// Runs the built program (007_xAiApi/src/bin/&lt;configuration&gt;/net10.0/xAiApi.dll with its
    /// appsettings.json) on a free local port for the tests of the class.
    /// </summary>
    public class XAiApiProcess : IDisposable
    {
        /// <summary>
        /// Started once in the constructor and killed with its whole tree in Dispose.
        /// </summary>
        private readonly Process process;
        public HttpClient Client { get; }

        /// <summary>
        /// xUnit calls this parameterless constructor for the fixture; it targets the xAiApi
        /// project with no extra arguments and treats a success from the site root as ready.
        /// </summary>
        public XAiApiProcess() : this(Path.Combine("007_xAiApi", "src"), "xAiApi", "", "/") { }

        /// <summary>
        /// Runs &lt;folder&gt;/bin/&lt;configuration&gt;/net10.0/&lt;name&gt;.dll with the arguments and waits
        /// until readyPath answers with success.
        /// </summary>
        protected XAiApiProcess(string folder, string name, string arguments, string readyPath)
        {
            // The trailing separator is trimmed so that Name is the framework folder and
            // Parent.Name the configuration; the program is then run from the same two folder
            // names under its own bin.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = bin;
            while (!File.Exists(Path.Combine(root.FullName, "xAi.sln"))) root = root.Parent;
            // Binding to port 0 lets the system choose a free loopback port; the listener is
            // stopped at once so the program can bind that port through --urls.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("dotnet", $"{name}.dll --urls {url} {arguments}")
            {
                WorkingDirectory = Path.Combine(root.FullName, folder, "bin", bin.Parent.Name, bin.Name),
                RedirectStandardOutput = true,
            });
            // Redirected output is read in the background so the program's console writes are
            // drained.
            process.BeginOutputReadLine();
            Client = new HttpClient { BaseAddress = new Uri(url) };
            // Up to 60 tries 500 ms apart, about 30 seconds plus request time; a refused
            // connection or a non-success status both wait and retry, and the first success
            // returns.
            for (var i = 0; i < 60; i++)
            {
                try { Client.GetAsync(readyPath).Result.EnsureSuccessStatusCode(); return; } catch { Thread.Sleep(500); }
            }
            throw new TimeoutException($"{name} did not start");
        }

        public virtual void Dispose()
        {
            // Kill(true) ends the process and its child processes before the handle and the client
            // are released.
            process.Kill(true);
            process.Dispose();
            Client.Dispose();
        }
    }

    public class XAiApiTests : IClassFixture<XAiApiProcess>
    {
        private const string STAND_IN = "https://localhost:5443/";
        /// <summary>
        /// Order matters: the token test builds one digit per entry in this order, and the Swagger
        /// test expects exactly these paths plus the root.
        /// </summary>
        private static readonly string[] POLICY_ENDPOINTS = { "PassReadAccess", "PassWriteAccess", "PassAdminAccess", "PassManageAccess",
            "HiClaims", "HiUser", "HiEnabledUser", "HiAgent", "HiEnabledAgent", "HiAdmin", "HiEnabledAdmin" };
        private readonly HttpClient client;

        public XAiApiTests(XAiApiProcess program) => client = program.Client;

        [Fact]
        public async Task RootAnswersTheWelcomeMessageWithoutToken()
        {
            Assert.Equal("Welcome to xAiApi", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task SwaggerListsTheEndpointsWithTheirSummaries()
        {
            using var doc = JsonDocument.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"));
            var paths = doc.RootElement.GetProperty("paths");
            // Both sides are sorted so only the set of paths is compared, not their order in the
            // document.
            Assert.Equal(new[] { "/" }.Concat(POLICY_ENDPOINTS.Select(e => "/" + e)).OrderBy(p => p),
                paths.EnumerateObject().Select(p => p.Name).OrderBy(p => p));
            string Summary(string path) => paths.GetProperty(path).GetProperty("get").GetProperty("summary").GetString();
            Assert.StartsWith("The empty class and method routes map this action to the site root", Summary("/"));
            Assert.StartsWith("Each action only proves that its policy passed.", Summary("/PassReadAccess"));
            var ui = await client.GetAsync("/swagger/index.html");
            Assert.Equal(HttpStatusCode.OK, ui.StatusCode);
            Assert.Contains("swagger-ui", await ui.Content.ReadAsStringAsync());
        }

        [Theory]
        [InlineData("http://localhost:4200", true)]
        [InlineData("http://other.example", false)]
        public async Task CorsPreflightIsAllowedOnlyForConfiguredOrigins(string origin, bool allowed)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/HiUser");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "GET");
            var response = await client.SendAsync(request);
            // A missing Access-Control-Allow-Origin header counts as refused; when present it must
            // carry exactly the requested origin.
            Assert.Equal(allowed, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) && values.Single() == origin);
        }

        [Fact]
        public async Task PolicyEndpointsRefuseRequestsWithoutToken()
        {
            foreach (var endpoint in POLICY_ENDPOINTS)
            {
                // The names carry no leading slash and resolve against the client's base address
                // to paths under the root.
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(endpoint)).StatusCode);
            }
        }

        /// <summary>
        /// Needs the stand-in identity server. Users, roles, scopes and token kinds are those of
        /// stubs/xIdentityServerStub/appsettings.json; expected is one status per POLICY_ENDPOINTS
        /// entry, its last digit (0 for 200, 3 for 403).
        /// </summary>
        [Theory]
        [InlineData("user", "User#1234", "03330003333")]        // reference token, scope XAPI.read, role user
        [InlineData("banned", "Banned#1234", "03330033333")]    // reference token, banned and disabled
        [InlineData("admin", "Admin#1234", "00330000000")]      // reference token, scopes XAPI.read and XAPI.write, role admin
        [InlineData("jwtadmin", "JwtAdmin#1234", "00330000000")] // at+jwt token, role admin
        [InlineData("agent", "Agent#1234", "33300000033")]      // at+jwt token, scope manage, role agent
        public async Task PolicyEndpointsAnswerByTheClaimsOfTheStandInToken(string userName, string password, string expected)
        {
            using var standIn = new HttpClient { BaseAddress = new Uri(STAND_IN) };
            // Logs in at the identity server with the user name, the password and an empty device
            // object; the answer must be JSON carrying accessToken.
            var login = await standIn.PostAsJsonAsync("Account/Login", new { UserSelectBy = userName, Password = password, Device = new { } });
            var token = (await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
            // A new request is built per call because a request message can be sent only once;
            // each carries the token as a Bearer header.
            Task<HttpResponseMessage> Get(string endpoint) => client.SendAsync(new HttpRequestMessage(HttpMethod.Get, endpoint)
            {
                Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) }
            });
            var actual = "";
            foreach (var endpoint in POLICY_ENDPOINTS)
            {
                // Only the last digit of each status is kept, so 200 adds 0, 403 adds 3 and a 401
                // would add 1; for user the Pass endpoints give 0,3,3,3 and the Hi ones
                // 0,0,0,3,3,3,3, which is 03330003333.
                actual += (int)(await Get(endpoint)).StatusCode % 10;
            }
            // HiClaims answers with JSON holding the name and a claims array of objects with a
            // type property.
            var claims = await (await Get("HiClaims")).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(expected, actual);
            Assert.Equal(userName, claims.GetProperty("name").GetString());
            Assert.Contains(claims.GetProperty("claims").EnumerateArray(), c => c.GetProperty("type").GetString() == "scope");
        }
    }
}
