// Stand-in for the Pelratix relay server: an in-memory relay serving, over HTTPS on localhost, the routes
// and the transfer hub that Pelratix.Transport's RelayConnection calls. Start it with
// `dotnet run --project stubs/Relay -- --urls https://localhost:5443`.
using Pelratix.Relay;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<RelayState>();
builder.Services.AddSingleton<Mailroom>();
builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 1 << 20).AddMessagePackProtocol();

var app = builder.Build();
app.UseWebSockets();
app.Use(Bearer.AuthenticateAsync);
app.MapRelay();
app.MapHub<TransfersHub>("/transfers");
app.Run();
