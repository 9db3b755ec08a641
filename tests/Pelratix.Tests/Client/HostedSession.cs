using Microsoft.Extensions.DependencyInjection;
using Pelratix.Client;
using Pelratix.Client.Extensions;
using Pelratix.Client.Locking;
using Pelratix.Client.Preferences;
using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Ports;
using Pelratix.Storage;
using Pelratix.Transport;

namespace Pelratix.Tests.Client;

/// <summary>
/// A <see cref="Session"/> wired as a desktop host wires it: <c>AddClient</c> with the file-backed settings,
/// keychain and device secret in a temporary data folder, and a clock the test can move forward.
/// </summary>
internal sealed class HostedSession : IAsyncDisposable
{
    /// <summary>
    /// The passcode of every account that is not a burner, and of every device linked in these
    /// tests.
    /// </summary>
    public const string Passcode = "correct horse battery";

    private readonly ServiceProvider _services;

    private HostedSession()
    {
        // Every instance has its own folder, so several sessions in one process share no files.
        Folder = Directory.CreateTempSubdirectory("pelratix-").FullName;
        Paths = new DevicePaths(Path.Combine(Folder, "vault.db"));
        _services = new ServiceCollection()
            .AddSingleton<TimeProvider>(Clock)
            .AddSingleton<ISettings>(new FileSettings(Path.Combine(Folder, "settings.json")))
            .AddSingleton<IKeychain>(Keychain = new FileKeychain(Path.Combine(Folder, "identity")))
            .AddSingleton<IDeviceSecret>(new FileDeviceSecret(Path.Combine(Folder, "device-secret")))
            .AddSingleton(Paths)
            .AddSingleton<IWording, Wording>()
            .AddClient()
            .BuildServiceProvider();
        Session = _services.GetRequiredService<Session>();
    }

    public string Folder { get; }
    public DevicePaths Paths { get; }
    public IKeychain Keychain { get; }
    public MovableClock Clock { get; } = new();
    public Session Session { get; }

    /// <summary>A device on its first start, at the welcome.</summary>
    public static async Task<HostedSession> StartAsync()
    {
        var hosted = new HostedSession();
        await hosted.Session.StartAsync(CancellationToken.None);
        return hosted;
    }

    /// <summary>A new account on the relay, opened and signed in; a burner has no passcode.</summary>
    public static async Task<HostedSession> CreateAsync(RelayEndpoint relay, bool isBurner = false)
    {
        var hosted = new HostedSession();
        await OpenAsync(hosted.Session, relay, isBurner);
        // The account must be open before the wait for the relay connection can mean anything.
        Assert.Equal(Stage.Open, hosted.Session.Stage);
        await RelayFixture.UntilAsync(() => hosted.Session.Link.IsConnected, "signed in to the relay");
        return hosted;
    }

    /// <summary>A new account on the relay, on a session however it is wired: started, begun and finished; a burner has no passcode.</summary>
    public static async Task OpenAsync(Session session, RelayEndpoint relay, bool isBurner = false)
    {
        await session.StartAsync(CancellationToken.None);
        await session.BeginAsync(isBurner);
        session.UseRelay(relay);
        // A burner is finished with a null passcode.
        await session.FinishAsync(isBurner ? null : Passcode, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        // The services go first so their files are closed before the folder is deleted.
        await _services.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>The system clock, put forward by however much the test has moved it.</summary>
    public sealed class MovableClock : TimeProvider
    {
        public TimeSpan Ahead { get; set; }
        /// <summary>
        /// Ahead starts at zero, so the clock is the system clock until a test moves it. After
        /// Ahead += 3 s, it reads 3 s past real time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Ahead;
    }

    /// <summary>The host's words; the UI's own are not needed here.</summary>
    private sealed class Wording : IWording
    {
        public PromptText UnlockPrompt { get; } = new("Unlock", "Cancel");
        public PromptText ProtectionPrompt { get; } = new("Protect", "Cancel");
        public PromptText DeviceConfirmPrompt { get; } = new("Confirm", "Cancel");
        public string You => "You";
        public WakeNotice WakeNotice { get; } = new()
        {
            Title = "Pelratix", Body = "New message", Call = "Call", LettersChannel = "Messages", CallsChannel = "Calls",
            OpenToTalk = "Open to talk", Answer = "Answer", Decline = "Decline",
        };
        public string Preview(Message message) => "Message";
    }
}
