using xCommons.Extensions;
using xDataService.DI;
using xDataService.Interfaces;
using xDataServiceExample;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddXCommons();
builder.Services.AddXAppConfiguration(builder.Configuration);
builder.Services.AddXApiV1Versioning();
builder.Services.AddControllers();

// The same descriptor instance goes to AddXDatabase and UseXDatabase.
var mainDb = new MainDb();
builder.Services.AddXDatabase(builder.Configuration, mainDb);
// Nothing in xDataService registers the DTO service; the caller does.
builder.Services.AddScoped<IXBaseRepositoryService<Product, ProductDto, int>, ProductService>();

var app = builder.Build();

// Seeds the SeedItems and serves GraphQL at GraphQLBasePath/products; Playground and Voyager
// (/ui/playground, /ui/voyager) only in Development.
app.UseXDatabase(mainDb, app.Environment.IsDevelopment());

app.MapControllers();

app.Run();
