/*
 * Builds and runs the API host. It registers shared services, configuration, CORS, Swagger, the
 * HTTP service, versioning, an introspection back-channel client, authorization policies,
 * controllers with camelCase JSON and the identity service, then wires the request pipeline. App
 * configuration is read back from the service collection straight after registration because CORS
 * needs its allowed origins before the app is built. Routing comes before the identity step and
 * authorization so that endpoint policy metadata is available when they run.
 */
using IdentityModel.AspNetCore.OAuth2Introspection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Primitives;
using System.Net.Security;
using System.Reflection;
using System.Text.Json;
using xAiApi.Extensions;
using xCommons.Configurations;
using xCommons.Extensions;
using xIdentityService.DI;
using xHttpService.DI;

var builder = WebApplication.CreateBuilder(args);

// Add services to the container.

//add x-common dependency injections
builder.Services.AddXCommons();

builder.Services.AddXAppConfiguration(builder.Configuration);

var _appConfig = builder.Services.GetRegisteredService<XAppConfiguration>();
//x-cors
builder.Services.AddXCors(_appConfig.AllowedOrigins);
//x-swagger
var _swaggerGenXmlfilename = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
// Swagger reads the XML documentation file named after the executing assembly from the
// application's base directory.
var _swaggerGenXmlfilepath = Path.Combine(AppContext.BaseDirectory, _swaggerGenXmlfilename);
builder.Services.AddXSwagger(builder.Configuration, swaggerGenXmlfilepath: _swaggerGenXmlfilepath);
//x-http-service
builder.Services.AddXHttpService(builder.Configuration);
//Api versioning
builder.Services.AddXApiV1Versioning();

// Add services for OAuth2 introspection
builder.Services.AddHttpClient(OAuth2IntrospectionDefaults.BackChannelHttpClientName)
.ConfigurePrimaryHttpMessageHandler(() =>
{
    // This handler backs the named client that the OAuth2 introspection handler uses for its calls
    // to the token endpoint.
    return new HttpClientHandler
    {
        // Accept untrusted certificates only in development
        ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            sslPolicyErrors == SslPolicyErrors.None || builder.Environment.IsDevelopment()
    };
});
//x-authorization
builder.Services.AddXAuthorization();

builder.Services.AddControllers().AddJsonOptions(x =>
{
    x.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
    // IgnoreCycles writes null for an object already being serialized higher up instead of
    // throwing on a reference loop.
    x.JsonSerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
    x.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
});
builder.Services.AddXIdentityService(builder.Configuration);

var app = builder.Build();

// Configure the HTTP request pipeline.
if (app.Environment.IsDevelopment())
{
    app.UseDeveloperExceptionPage();
}

//x-swagger
app.UseXSwagger();

app.UseHttpsRedirection();

app.UseXCors();

app.UseRouting();

app.UseXIdentityService();

app.UseAuthorization();

app.UseEndpoints(endpoints =>
{
    endpoints.MapControllers();
});

// Blocks until the host shuts down.
app.Run();
