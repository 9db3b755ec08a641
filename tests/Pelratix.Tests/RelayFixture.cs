using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Pelratix.Core.Identities;
using Pelratix.Relay;
using Pelratix.Transport;

namespace Pelratix.Tests;

/// <summary>
/// The stand-in relay, started in this process on a free port of loopback over HTTPS with the machine's
/// trusted development certificate (see .ci/run), as a person reaches it; one per test class.
/// </summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    public RelayEndpoint Endpoint { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; logging is cut to warnings.
        _app = RelayServer.Build(["--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // After start the single URL carries the port actually bound.
        Endpoint = new RelayEndpoint(new Uri(_app.Urls.Single()));
    }

    public async Task DisposeAsync()
    {
        // Stopped before it is disposed, so the host shuts down first.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Whether the relay holds a prekey for the address's primary device, so a first letter to it can be sealed.</summary>
    public bool HasPrekey(Address address) =>
        _app.Services.GetRequiredService<RelayState>().Accounts.TryGetValue(address, out var account) && account.Prekey is not null;

    /// <summary>Two new accounts each take the other as a contact.</summary>
    internal async Task AcquaintAsync(Client.HostedSession one, Client.HostedSession other)
    {
        Address a = one.Session.Address!.Value, b = other.Session.Address!.Value;
        // Adding a contact before its prekey is published could fail, so both are awaited first.
        await UntilAsync(() => HasPrekey(a) && HasPrekey(b), "both prekeys published");
        await one.Session.Correspondence!.AddAsync(b, CancellationToken.None);
        await other.Session.Correspondence!.AddAsync(a, CancellationToken.None);
    }

    /// <summary>Waits until the condition holds, or fails the test after ten seconds.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, string what)
    {
        // Polls every 50 ms; the deadline is checked only after the condition has failed again.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !await condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting: " + what);
    }

    public static Task UntilAsync(Func<bool> condition, string what) => UntilAsync(() => Task.FromResult(condition()), what);

    /// <summary>The task's result, or a failed test after ten seconds.</summary>
    public static async Task<T> Within<T>(Task<T> task) =>
        await task.WaitAsync(TimeSpan.FromSeconds(10));
}
