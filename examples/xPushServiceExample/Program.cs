// Example host of 006_xPushService. Hubs at /push/<route> ("BaseRoute" of
// "PushServiceConfiguration"): chat (XBaseHub), notes (XBaseEntityHub), notedtos (XBaseDtoHub),
// call (XBaseWebRTCHub). Controllers that write and push at api/v1.0/Notes, NoteDtos and
// OwnedNotes (header X-PoweredBy: <AppConfiguration:XPoweredValue>; tokens of the identity server
// of "IdentityServiceConfiguration"). Server-side writes through each provider at
// POST /server/{entity|dto|changes}. Notes are kept in the SQLite database "Main" of
// "DataServiceConfiguration".
using xCommons.Extensions;
using xDataService.DI;
using xDataService.Interfaces;
using xDataService.Providers;
using xIdentityService.DI;
using xPushService.DI;
using xPushService.Helpers;
using xPushService.Interfaces;
using xPushServiceExample;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddXCommons();
builder.Services.AddXAppConfiguration(builder.Configuration);
builder.Services.AddXApiV1Versioning();
builder.Services.AddControllers();
builder.Services.AddXIdentityService(builder.Configuration);

builder.Services.AddXDatabase(builder.Configuration, new MainDb());
builder.Services.AddScoped<IXKeyGenerator<Note, int>, XIntKeyGenerator<Note>>();
builder.Services.AddScoped<IXBaseRepositoryEvents<Note>, NoteEvents>();
builder.Services.AddScoped<IXBaseRepository<Note, int>, NoteRepository>();
builder.Services.AddScoped<IXBaseRepositoryService<Note, NoteDto, int>, NoteService>();
builder.Services.AddScoped<IXBaseEntityProvider<Note, int, NoteHub>, NoteProvider>();
builder.Services.AddScoped<IXBaseDtoProvider<Note, NoteDto, int, NoteDtoHub>, NoteDtoProvider>();
builder.Services.AddScoped<IXBaseProvided<Note, NoteDto, int, NoteDtoHub>, NoteProvided>();
builder.Services.AddScoped<NoteChangeProvider>();

var hubs = new XPushServiceHelper();
hubs.AddHub<ChatHub>("chat");
hubs.AddHub<NoteHub>("notes");
hubs.AddHub<NoteDtoHub>("notedtos");
hubs.AddHub<CallHub>("call");
builder.Services.AddXPushService(builder.Configuration);
builder.Services.AddXPushServiceHelper(hubs);

var app = builder.Build();

// Routing, then authentication and authorization, then the endpoints of controllers and hubs.
app.UseRouting();
app.UseXIdentityService();
app.UseAuthorization();
app.MapControllers();
app.UseXPushService(hubs);

app.MapGet("/", () => "xPushServiceExample");

// Adds the note, updates its text and removes it; each write is pushed to the hub's clients.
app.MapPost("/server/entity", async (Note note, IXBaseEntityProvider<Note, int, NoteHub> provider) =>
{
    var added = await provider.AddAsync(note);
    added.Text += " (updated)";
    await provider.UpdateAsync(added.Id, added);
    return await provider.RemoveAsync(added.Id);
});
app.MapPost("/server/dto", async (NoteDto note, IXBaseDtoProvider<Note, NoteDto, int, NoteDtoHub> provider) =>
{
    var added = await provider.AddAsync(note);
    added.Text += " (updated)";
    await provider.UpdateAsync(added.Id, added);
    return await provider.RemoveAsync(added.Id);
});
app.MapPost("/server/changes", async (NoteDto note, NoteChangeProvider provider) =>
{
    var added = await provider.AddAsync(note);
    added.Text += " (updated)";
    await provider.UpdateAsync(added.Id, added);
    return await provider.RemoveAsync(added.Id);
});

app.Run();
