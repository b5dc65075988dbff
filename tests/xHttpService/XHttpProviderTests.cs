/*
 * Tests XHttpProvider against an HttpListener server on a free loopback port. The server answers
 * every request with the same JSON body, with a status taken from the path, and remembers the last
 * query string. The test checks that the body is read into XError, that AttachXQuery writes the
 * expected query string, and that 401, 404 and a timeout each become an XErrorException with the
 * matching error id.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using xCommons.Exceptions;
using xExceptions.Constants;
using xHttpService.Configurations;
using xHttpService.Constants;
using xHttpService.Extensions;
using xHttpService.Providers;
using xModels.Dtos;
using Xunit;

namespace xTests.xHttpService
{
    /// <summary>
    /// Answers each request by its path: /ok with JSON, /slow after a delay, otherwise with the
    /// status code named by the path, and records the last query string.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string BaseUrl { get; }
        public string LastQuery { get; private set; }

        public LocalHttpServer()
        {
            // Binds port 0 so the OS picks a free port, reads it, then releases it so HttpListener
            // can take it.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            // The serve loop runs in the background and is not awaited; it ends when the listener
            // is closed.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, which ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url.AbsolutePath.Trim('/');
                // The stored value includes the leading "?".
                LastQuery = context.Request.Url.Query;
                // Three seconds is longer than the one-second timeout the test gives Provider(1).
                if (path == "slow") await Task.Delay(3000);
                // A numeric path becomes the status, e.g. "401" answers 401; "ok" and "slow"
                // answer 200.
                context.Response.StatusCode = int.TryParse(path, out var status) ? status : 200;
                // Every path, error statuses included, gets this same body.
                var body = Encoding.UTF8.GetBytes("{\"Id\":7,\"Message\":\"hello\"}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    public class XHttpProviderTests
    {
        /// <summary>
        /// The timeout is passed as DefaultClientTimeout, 360 unless a test gives another value.
        /// </summary>
        private static XHttpProvider Provider(int timeoutSeconds = 360) =>
            new XHttpProvider(NullLoggerFactory.Instance, new XHttpServiceConfiguration { DefaultClientTimeout = timeoutSeconds });

        [Fact]
        public async Task RunRestRequestReadsJsonAndMapsFailures()
        {
            using var server = new LocalHttpServer();
            var provider = Provider();
            var client = provider.GetRestClient(server.BaseUrl);
            var request = provider.GetRestRequet("ok").AttachXQuery(new XQuery { Filter = "a b", PageSize = 5 });
            var result = await provider.RunRestRequest<xExceptions.Models.XError>(client, request, XHttpMethod.Get);
            Assert.Equal(("hello", 7), (result.Message, result.Id));
            // The filter "a b" is sent as a%20b, and the members the test did not set appear with
            // their values, in this order.
            Assert.Equal("?ContainsDetail=false&IsAscending=true&Filter=a%20b&SortBy=Id&Page=1&PageSize=5", server.LastQuery);

            // Posts to the given path, expects an XErrorException and returns the id of its error,
            // so each failure mapping is checked in one line.
            async Task<int> Fails(XHttpProvider p, string path) => (await Assert.ThrowsAsync<XErrorException>(() =>
                p.RunRestRequest<object>(p.GetRestClient(server.BaseUrl), p.GetRestRequet(path), XHttpMethod.Post))).Error.Id;
            Assert.Equal((int)XException.NotAuthorized, await Fails(provider, "401"));
            Assert.Equal((int)XException.NotFound, await Fails(provider, "404"));
            // A provider with a one-second timeout fails on the three-second "slow" path with the
            // Timeout id.
            Assert.Equal((int)XException.Timeout, await Fails(Provider(1), "slow"));
        }
    }
}
