// Plain stand-in identity server for local runs and tests, not a real sign-in service.
// It serves HTTPS on Stub:Url (default https://localhost:5443) with the certificate made by
// stubs/certs.sh, the discovery document, JWKS, introspection and the Account/* endpoints that
// 009 XIdentityProvider calls. Users come from appsettings.json; the rest lives in memory.
using System.Security.Cryptography.X509Certificates;
using System.Text;
using xIdentityServerStub;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Stub").Get<StubSettings>() ?? new StubSettings();

// Relative certificate paths are looked up from the working directory and the binary upwards (repo root).
static string FindFile(string path) => Path.IsPathRooted(path) ? path :
    new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory }
        .SelectMany(d => { var l = new List<string>(); for (var i = new DirectoryInfo(d); i != null; i = i.Parent) l.Add(i.FullName); return l; })
        .Select(d => Path.Combine(d, path)).FirstOrDefault(File.Exists)
    ?? throw new FileNotFoundException($"{path} not found; run stubs/certs.sh or set Stub__CertFile/Stub__KeyFile");
var cert = X509Certificate2.CreateFromPemFile(FindFile(settings.CertFile), FindFile(settings.KeyFile));
builder.WebHost.UseUrls(settings.Url).ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
builder.Services.AddSingleton(new Store(settings));

var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();
var gate = new SemaphoreSlim(1);
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync(); // one request at a time: the in-memory state needs no other locking
    try { await next(); }
    catch (XErr e) { ctx.Response.StatusCode = e.Status; await ctx.Response.WriteAsJsonAsync(new { id = e.Id, message = e.Message }); }
    finally { gate.Release(); }
});

string iss = settings.Issuer;
app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = iss, ["jwks_uri"] = iss + "/.well-known/jwks", ["introspection_endpoint"] = iss + "/oauth/introspect",
    ["token_endpoint"] = iss + "/oauth/token", ["scopes_supported"] = settings.Scopes, ["response_types_supported"] = new[] { "token" },
    ["subject_types_supported"] = new[] { "public" }, ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
}));

app.MapGet("/.well-known/jwks", () =>
{
    var p = store.Rsa.ExportParameters(false);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = store.Kid,
        n = Store.B64Url(p.Modulus), e = Store.B64Url(p.Exponent) } } });
});

// Client authentication: client_id/client_secret in the form, or HTTP Basic; known clients are Stub:ApiClients.
app.MapPost("/oauth/introspect", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    string id = form["client_id"], secret = form["client_secret"], auth = r.Headers.Authorization.ToString();
    if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
        (id, secret) = (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
    }
    if (id == null || !settings.ApiClients.TryGetValue(id, out var known) || known != secret)
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    Tok t = store.Live(form["token"]);
    if (t == null || (t.UserId != null && store.ById(t.UserId) == null)) return Results.Json(new { active = false });
    var claims = store.Claims(t, false);
    claims["active"] = true;
    return Results.Json(claims);
});

app.MapGet("/avatars/{id:int}", (int id) => store.Images.FirstOrDefault(i => i.Id == id) is { } img
    ? Results.File(img.Data, img.ContentType ?? "application/octet-stream") : Results.NotFound());

app.MapTokenEndpoints(store);
app.MapAccountEndpoints(store);
app.MapProfileEndpoints(store);
app.MapFriendshipEndpoints(store);
app.Run();
