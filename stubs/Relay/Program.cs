// Stand-in for the Pelratix relay server: an in-memory relay serving, over HTTPS on localhost, the routes
// and the transfer hub that Pelratix.Transport's RelayConnection calls. Start it with
// `dotnet run --project stubs/Relay -- --urls https://localhost:5443`.
using Pelratix.Relay;

RelayServer.Build(args).Run();

namespace Pelratix.Relay
{
    /// <summary>Builds the relay, for this program and for tests that start it in their own process.</summary>
    public static class RelayServer
    {
        public static WebApplication Build(string[] args)
        {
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
            return app;
        }
    }
}
