// Example host of the identity middlewares of 009_xIdentityService: the token refresher and the
// proxy, against the identity server named in "IdentityServiceConfiguration".
//   /proxy/<url-encoded target>   relayed for callers that send X-PoweredBy: <XPoweredValue>
//   /secure/<url-encoded target>  relayed for callers whose token has an allowed scope and role
// Settings: appsettings.json, sections "IdentityServiceConfiguration" and "ProxyConfiguration".
using xCommons.Extensions;
using xIdentityModels.Models;
using xIdentityService.DI;
using xIdentityService.Interfaces;
using xIdentityService.Middlewares;

var builder = WebApplication.CreateBuilder(args);

// XIdentityProvider, which the refresher calls, needs the validation provider of xCommons.
builder.Services.AddXCommons();
builder.Services.AddXIdentityService(builder.Configuration);
builder.Services.AddXProxyServer(builder.Configuration);
builder.Services.AddXProxyClient(builder.Configuration);

var app = builder.Build();

// The refresher replaces the bearer token before authentication reads it; the proxy's scope and
// role checks read the user that authentication fills.
app.UseXIdentityTokenRefresher();
app.UseXIdentityService();
app.UseXProxy();

app.MapGet("/", () => "xIdentityExample");

// Keeps a token pair (accessToken, refreshToken, expiresAt) obtained from the identity server in
// the host's token store; the refresher renews stored pairs within 10 minutes of expiry.
app.MapPost("/tokens", (XTokenResponse tokens, IXTokenProvider store) => store.AddOrUpdateToken(tokens));

// The address under the proxy route "/proxy" that relays to the given url.
app.MapGet("/proxy-url", (string url, IXProxyHelper helper) => helper.PrepareActionUrlForXProxyRoute(url, r => r.Route == "/proxy"));

app.Run();
