/*
 * Wires up the web host. One SqliteRepository instance serves both repository interfaces, and
 * StreamManager runs as a hosted service on the same singleton the endpoints resolve. Relay HTTP
 * calls get no client-wide timeout, so each request's own token limits it.
 */
using Lorvivio.Streams.Service.Endpoints;
using LorvivioStreams.Core.Database;
using LorvivioStreams.Core.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton(sp => new SqliteRepository(sp.GetRequiredService<IConfiguration>().GetConnectionString("Streams")!));
builder.Services.AddSingleton<IStreamRepository>(sp => sp.GetRequiredService<SqliteRepository>());
builder.Services.AddSingleton<IRelayRepository>(sp => sp.GetRequiredService<SqliteRepository>());
builder.Services.AddHttpClient("relay", client => client.Timeout = Timeout.InfiniteTimeSpan);
builder.Services.AddSingleton<StreamManager>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<StreamManager>());

var app = builder.Build();

app.MapHealthEndpoints();
app.MapAdminEndpoints();
app.MapIngestEndpoints();

app.Run();
