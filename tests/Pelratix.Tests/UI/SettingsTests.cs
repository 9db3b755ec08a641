/*
 * Tests the settings, lock, burner, temporary-account, appearance, privacy, relay, update and
 * self-check screens with bUnit, over the host's real service registration. Each test builds its
 * context through OpenAsync. That helper runs any test registrations before AddPelratixHost, then
 * either starts the saved session or opens a new account on a relay. Buttons are pressed through
 * PressAsync, which looks first in the last open dialog. Restart tests dispose one context and
 * open a second over the same temporary folder, so the second reads what the first saved.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Microsoft.JSInterop;
using Pelratix.App;
using Pelratix.Client.Relay;
using Pelratix.Client.Sessions;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Protocol;
using Pelratix.Relay;
using Pelratix.Tests.Client;
using Pelratix.Transport;
using Pelratix.UI;
using Pelratix.UI.Chat;
using Pelratix.UI.Chats;
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Pelratix.UI.Platform.Checks;
using Pelratix.UI.Settings;

namespace Pelratix.Tests.UI;

/// <summary>Settings and the screens around them, over the host's own registration, as a person uses them.</summary>
public sealed class SettingsTests(RelayFixture relay) : IClassFixture<RelayFixture>, IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Upper bound for every WaitForAssertion and WaitAsync, since relay traffic and timers run in
    /// real time.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and saved
    /// accounts never carry over between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelratix-settings-").FullName;

    /// <summary>
    /// Recursive, because the sessions write files into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Lock_now_leads_to_a_lock_screen_that_without_biometrics_asks_for_the_passcode_alone()
    {
        await using var context = await OpenAsync(relay.Endpoint);
        var session = context.Services.GetRequiredService<Session>();
        var settings = context.Render<SettingsPage>(page => page.Add(p => p.Section, "protection"));
        // The protection section has no biometrics switch here, which is the setup the lock screen
        // below is tested against.
        Assert.DoesNotContain(settings.FindAll("[role=switch]"), row => row.GetAttribute("aria-label")!.StartsWith(Messages.Protection.BiometricsTitle));

        await PressAsync(settings, Messages.Settings.LockNow);
        // Polled until Patience runs out, since locking is not awaited by the press.
        settings.WaitForAssertion(() => Assert.Equal(Stage.Locked, session.Stage), Patience);

        var unlock = context.Render<Unlock>();
        // Nothing offers to switch to the passcode, because the passcode field is already the only
        // way in.
        Assert.DoesNotContain(unlock.FindAll("button"), button => button.TextContent.Contains(Messages.Unlock.UsePasscode));
        // Input and Submit run on the renderer through InvokeAsync, as events from a person would.
        await unlock.InvokeAsync(() => unlock.Find("input[type=password]").Input(HostedSession.Passcode));
        await unlock.InvokeAsync(() => unlock.Find("form").Submit());
        unlock.WaitForAssertion(() => Assert.Equal(Stage.Open, session.Stage), Patience);
    }

    [Fact]
    public async Task A_burner_warns_in_its_last_minutes_and_erase_now_ends_it()
    {
        // Registered as the TimeProvider, so the session reads this clock and Ahead can move time
        // forward without waiting.
        var clock = new HostedSession.MovableClock();
        await using var context = await OpenAsync(relay.Endpoint, isBurner: true, host: services => services.AddSingleton<TimeProvider>(clock));
        var session = context.Services.GetRequiredService<Session>();
        var warning = context.Render<BurnerWarning>();
        // A new burner starts with every dialog closed.
        Assert.DoesNotContain(warning.FindComponents<Dialog>(), dialog => dialog.Instance.IsOpen);

        // Five minutes before the end of the burner's lifetime, which is inside its last minutes.
        clock.Ahead = Session.BurnerLifetime - TimeSpan.FromMinutes(5);
        // Redraws by hand, since moving the clock alone raises no render.
        warning.Render();
        await PressAsync(warning, Messages.Settings.EraseNow);
        // The same label is pressed a second time, now in whichever dialog is open, because
        // PressAsync prefers the last open dialog.
        await PressAsync(warning, Messages.Settings.EraseNow);

        // Erasing the burner returns the session to Welcome, and navigation follows to /welcome.
        warning.WaitForAssertion(() => Assert.Equal(Stage.Welcome, session.Stage), Patience);
        Assert.EndsWith("/welcome", context.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);
    }

    [Fact]
    public async Task A_burner_counts_down_on_the_phone_list_and_its_end_closes_its_warning_and_sends_the_page_to_the_start()
    {
        // Timers created through FakeTimeProvider fire when Advance passes them, so the sweep runs
        // without a real wait.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var context = await OpenAsync(relay.Endpoint, isBurner: true, host: services => services.AddSingleton<TimeProvider>(clock));
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The route is set before Routes renders, so the chats list, where the phone layout shows
        // the banner, is what appears.
        navigation.NavigateTo("/chats");
        var app = context.Render<Pelratix.UI.Routes>();
        // The clock has not moved yet, so the banner shows the full lifetime; the backslash
        // escapes the colon in the phone:flex class name for CSS.
        app.WaitForAssertion(() => Assert.Contains(Messages.Format(Messages.Settings.BurnerBanner, BurnerTime.Of(Session.BurnerLifetime)), app.Find(".phone\\:flex[data-line]").TextContent), Patience);

        // Under ten minutes left, the warning opens; left open, it closes when the sweep erases the burner.
        bool IsWarningOpen() => app.FindComponents<Pelratix.UI.Glass.Dialog>().Any(dialog => dialog.Instance.Title == Messages.Settings.BurnerSoon && dialog.Instance.IsOpen);
        // The burner's lifetime minus eight minutes leaves eight minutes, under the ten at which
        // the warning opens.
        clock.Advance(Session.BurnerLifetime - TimeSpan.FromMinutes(8));
        app.WaitForAssertion(() => Assert.True(IsWarningOpen()), Patience);
        // Nine more minutes put the clock one minute past the lifetime, so the sweep erases the
        // burner.
        clock.Advance(TimeSpan.FromMinutes(9));
        app.WaitForAssertion(() => Assert.EndsWith("/welcome", navigation.Uri), Patience);
        app.WaitForAssertion(() => Assert.False(IsWarningOpen()), Patience);
    }

    [Fact]
    public async Task A_temporary_account_for_once_starts_from_settings_and_ends_from_its_banner()
    {
        await using var context = await OpenAsync(relay.Endpoint);
        var session = context.Services.GetRequiredService<Session>();
        // Kept so the end of the test can check that the original account comes back.
        var owner = session.Address;
        var settings = context.Render<SettingsPage>(page => page.Add(p => p.Section, "protection"));
        // The first press opens the temporary-account dialog and Continue confirms it; the address
        // then appears on the session.
        await PressAsync(settings, Messages.Temporary.Title);
        await PressAsync(settings, Messages.Common.Continue);
        settings.WaitForAssertion(() => Assert.NotNull(session.TemporaryAddress), Patience);

        var start = context.Render<TemporaryAddress>();
        // The start screen shows the display form of the new temporary address.
        Assert.Contains(session.TemporaryAddress!.Value.Display, start.Markup);
        await PressAsync(start, Messages.Burner.Start);
        start.WaitForAssertion(() => Assert.True(session.IsTemporary), Patience);

        var banners = context.Render<ListBanners>();
        // Clicking the temporary banner opens its dialog, where PressAsync then finds End.
        await banners.InvokeAsync(() => banners.Find("[data-temporary]").Click());
        await PressAsync(banners, Messages.Temporary.End);
        banners.WaitForAssertion(() => Assert.True(session.WasTemporaryEnded), Patience);
        // Ending the temporary account locks the session. The owner's passcode then reopens the
        // original address, not the temporary one.
        Assert.Equal(Stage.Locked, session.Stage);
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(HostedSession.Passcode, None));
        Assert.Equal(owner, session.Address);
    }

    [Fact]
    public async Task Mode_palette_and_chat_background_are_applied_and_kept_across_a_restart()
    {
        // Disposed at the end of this block, before the second context opens over the same folder,
        // as a restart would.
        await using (var first = await OpenAsync(relay.Endpoint))
        {
            var appearance = first.Services.GetRequiredService<Appearance>();
            await appearance.ChooseAsync(ThemeMode.Light);
            await appearance.ChoosePaletteAsync(268);
            await appearance.UseChatBackgroundAsync(false);
            // Reads the arguments of the latest pelratix.looks.apply call, the one made after all
            // three choices.
            Assert.Equal(new object[] { "light", 268, true }, first.JSInterop.Invocations["pelratix.looks.apply"][^1].Arguments);
        }

        // Without a relay, OpenAsync only starts the saved session, which stays locked until the
        // passcode is given.
        await using var second = await OpenAsync();
        Assert.Equal(Unlocking.Opened, await second.Services.GetRequiredService<Session>().UnlockAsync(HostedSession.Passcode, None));
        // After the unlock, ApplyAsync sends the saved looks again; they must match those set
        // before the restart.
        await second.Services.GetRequiredService<Appearance>().ApplyAsync();
        Assert.Equal(new object[] { "light", 268, true }, second.JSInterop.Invocations["pelratix.looks.apply"][^1].Arguments);
    }

    [Fact]
    public async Task Privacy_choices_are_kept_across_a_restart_and_wake_signals_follow_theirs()
    {
        // Registered before the host, so the privacy switches act on this counter rather than a
        // platform's pushes.
        var wake = new CountedWake();
        await using (var first = await OpenAsync(relay.Endpoint, host: services => services.AddSingleton<IWakeSubscription>(wake)))
        {
            var settings = first.Render<SettingsPage>(page => page.Add(p => p.Section, "privacy"));
            foreach (var choice in new[] { Messages.Settings.RelayOnly, Messages.Settings.Wake, Messages.Settings.Typing })
                await settings.InvokeAsync(() => settings.Find($"[role=switch][aria-label='{choice}']").Change(false));
            // Turning off wake signals gives up the subscription exactly once.
            settings.WaitForAssertion(() => Assert.Equal(1, wake.Unsubscribed), Patience);
        }

        await using var second = await OpenAsync();
        var session = second.Services.GetRequiredService<Session>();
        // The restarted session reads all three choices back as off.
        Assert.False(session.CallsThroughRelayOnly);
        Assert.False(session.WakeSignals);
        Assert.False(session.ShowsTyping);
    }

    [Fact]
    public async Task A_conversation_shows_the_other_side_typing_only_while_typing_notices_are_on()
    {
        await using var peer = await HostedSession.CreateAsync(relay.Endpoint);
        await using var context = await OpenAsync(relay.Endpoint);
        var session = context.Services.GetRequiredService<Session>();
        // Waits until both accounts are signed in and both prekeys are on the relay, and only then
        // adds contacts.
        await RelayFixture.UntilAsync(() => session.Link.IsConnected, "signed in to the relay");
        Address me = session.Address!.Value, them = peer.Session.Address!.Value;
        await RelayFixture.UntilAsync(() => relay.HasPrekey(me) && relay.HasPrekey(them), "both prekeys published");
        // Each side adds the other, and both searches must end as Found.
        Assert.Equal(ContactSearchOutcome.Found, (await session.Correspondence!.AddAsync(them, None)).Outcome);
        Assert.Equal(ContactSearchOutcome.Found, (await peer.Session.Correspondence!.AddAsync(me, None)).Outcome);
        var conversation = context.Services.GetRequiredService<Conversation>();
        // Opened off the test's own context, as the screen would on its renderer: what arrives is then shown at once.
        Assert.Equal(Opening.Opened, await Task.Run(() => conversation.OpenAsync(them, null, None)));
        // Counts Typed events with Interlocked, since the handler can run on a thread other than
        // the test's.
        var told = 0;
        session.Correspondence.Typed += _ => Task.FromResult(Interlocked.Increment(ref told));

        session.ShowsTyping = false;
        await peer.Session.Correspondence.TellTypingAsync(me, None);
        // The notice did arrive (told is 1), yet with ShowsTyping off the conversation names no
        // typist.
        await RelayFixture.UntilAsync(() => told == 1, "the notice arrived");
        Assert.Null(conversation.Typist);

        session.ShowsTyping = true;
        await peer.Session.Correspondence.TellTypingAsync(me, None);
        // With ShowsTyping on, the next notice names the peer as the typist.
        await RelayFixture.UntilAsync(() => conversation.Typist == them, "the notice shown");
    }

    [Fact]
    public async Task Settings_show_the_relay_and_the_banner_follows_it_away_and_back()
    {
        // FreePort gives a port with nothing listening on it, so the session's relay cannot be
        // reached at first.
        var address = $"https://127.0.0.1:{FreePort()}";
        await using var context = await OpenAsync(new RelayEndpoint(new Uri(address)));
        var settings = context.Render<SettingsPage>(page => page.Add(p => p.Section, "general"));
        // The general section has a Server row that shows the relay's host.
        Assert.Contains(settings.FindAll("div"), row => row.TextContent.Trim().StartsWith(Messages.Settings.Server) && row.TextContent.Contains("127.0.0.1"));

        var banner = context.Render<ConnectionBanner>();
        // While no relay answers, the connection banner reads Connecting.
        banner.WaitForAssertion(() => Assert.Contains(Messages.Chats.Connecting, banner.Markup), Patience);
        // A relay now starts at that exact address, and the banner drops Connecting once the link
        // connects.
        await using var back = await StartRelayAsync("--urls", address);
        banner.WaitForAssertion(() => Assert.DoesNotContain(Messages.Chats.Connecting, banner.Markup), Patience);
    }

    [Fact]
    public async Task A_newer_recommended_release_shows_a_banner_that_stays_dismissed()
    {
        // A relay of its own whose web release settings give a minimum of 1.0.0 and a recommended
        // 1.1.0.
        await using var releases = await StartRelayAsync("--Releases:web:Minimum", "1.0.0", "--Releases:web:Recommended", "1.1.0");
        await using (var first = await OpenAsync(new RelayEndpoint(new Uri(releases.Urls.Single()))))
        {
            var banner = first.Render<UpdateBanner>();
            banner.WaitForAssertion(() => Assert.Contains(Messages.Format(Messages.Update.Available, "1.1.0"), banner.Markup), Patience);
            // Closing the banner removes every element marked data-update.
            await banner.InvokeAsync(() => banner.Find($"button[aria-label='{Messages.Common.Close}']").Click());
            banner.WaitForAssertion(() => Assert.Empty(banner.FindAll("[data-update]")));
        }

        await using var second = await OpenAsync();
        var session = second.Services.GetRequiredService<Session>();
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(HostedSession.Passcode, None));
        // Waits until the restarted session has read the releases again, so the empty banner shows
        // that the dismissal was kept.
        await RelayFixture.UntilAsync(() => session.Update is not null, "the releases read");
        Assert.Empty(second.Render<UpdateBanner>().FindAll("[data-update]"));
    }

    [Fact]
    public async Task A_newer_minimum_release_blocks_the_program_with_the_update_screen()
    {
        await using var releases = await StartRelayAsync("--Releases:web:Minimum", "1.0.1", "--Releases:web:Recommended", "1.0.1");
        await using var context = await OpenAsync(new RelayEndpoint(new Uri(releases.Urls.Single())));

        var program = context.Render<Pelratix.UI.Routes>();

        // Routes renders the update-required screen, which names version 1.0.1 in its lead text.
        program.WaitForAssertion(() => Assert.Contains(Messages.Format(Messages.Update.ReloadLead, "1.0.1"), program.Find("[data-update-required]").TextContent), Patience);
    }

    [Fact]
    public async Task The_self_check_runs_at_checks_only_when_the_host_asks_for_it()
    {
        await using (var unasked = await OpenAsync())
            Assert.Empty(unasked.Render<Checks>().FindAll("li"));

        // Built by hand, because the self-check has to be asked for with checks: true.
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Every eval call answers with the same three-string array.
        context.JSInterop.Setup<string[]>("eval", _ => true).SetResult(["function", "function", "function"]);
        // No microphone for the call's loop, which then fails at once rather than waiting to connect.
        context.JSInterop.SetupVoid("pelratix.mesh.open", _ => true).SetException(new JSException("no microphone"));
        context.Services.AddPelratixHost(_folder, checks: true);
        var finished = new TaskCompletionSource();
        // Finished completes the TaskCompletionSource; TrySetResult lets a repeated event pass
        // without throwing.
        context.Services.GetRequiredService<SelfCheckRun>().Finished += () => finished.TrySetResult();

        var checks = context.Render<Checks>();

        await finished.Task.WaitAsync(Patience);
        // Each entry starts with its check's name and a separator, here for the relay protocol and
        // for the call loop.
        Assert.Contains(checks.FindAll("li"), check => check.TextContent.StartsWith("relay.protocol · "));
        Assert.Contains(checks.FindAll("li"), check => check.TextContent.StartsWith("call.loop · "));
    }

    /// <summary>The host's registration over this test's folder, started; given a relay, with a new account on it.</summary>
    private async Task<BunitContext> OpenAsync(RelayEndpoint? relayed = null, bool isBurner = false, Action<IServiceCollection>? host = null)
    {
        var context = new BunitContext();
        // In loose mode, JS calls that were not set up return defaults instead of throwing.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Test registrations come first, ahead of the host's own.
        host?.Invoke(context.Services);
        context.Services.AddPelratixHost(_folder);
        var session = context.Services.GetRequiredService<Session>();
        // With no relay, the session saved in the folder by an earlier context is started;
        // otherwise a new account is opened on the relay, as a burner if asked.
        if (relayed is null)
            await session.StartAsync(None);
        else
            await HostedSession.OpenAsync(session, relayed, isBurner);
        return context;
    }

    /// <summary>Presses the button that begins with <paramref name="text"/>, in the open dialog if one is, on the renderer so that no redraw comes between.</summary>
    private static Task PressAsync<T>(IRenderedComponent<T> screen, string text) where T : class, Microsoft.AspNetCore.Components.IComponent =>
        screen.InvokeAsync(() =>
        {
            // Takes the last open dialog, the one most recently opened; if no button starts with
            // the text, First throws and the test fails.
            var open = screen.FindComponents<Dialog>().LastOrDefault(dialog => dialog.Instance.IsOpen);
            (open?.FindAll("button") ?? screen.FindAll("button")).First(button => button.TextContent.Trim().StartsWith(text)).Click();
        });

    /// <summary>A relay of its own over HTTPS, as the class's relay is, with the arguments given.</summary>
    private static async Task<WebApplication> StartRelayAsync(params string[] args)
    {
        // Port 0 lets the system pick a port, and the Warning level keeps the log quiet.
        // Configuration keeps the last value for a key, so a later --urls in args, as in the relay
        // test, replaces the default.
        var app = RelayServer.Build(["--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync();
        return app;
    }

    private static int FreePort()
    {
        // Binding to port 0 gets a port from the system; stopping the listener frees it again for
        // the relay test.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A platform's wake pushes that count how often they were given up.</summary>
    private sealed class CountedWake : IWakeSubscription
    {
        /// <summary>
        /// A public field, so that Interlocked can increment it by reference.
        /// </summary>
        public int Unsubscribed;

        /// <summary>
        /// Never raised; adding or removing a handler does nothing.
        /// </summary>
        public event Action? Renewed { add { } remove { } }

        public Task<bool> AskAsync(CancellationToken cancellationToken) => Task.FromResult(true);

        /// <summary>
        /// Subscribing succeeds with no device registrations.
        /// </summary>
        public Task<IReadOnlyList<DeviceRegistration>> SubscribeAsync(string publicKey, WakeNotice notice, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<DeviceRegistration>>([]);

        public Task UnsubscribeAsync(CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Unsubscribed);
            return Task.CompletedTask;
        }
    }
}
