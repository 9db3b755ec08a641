using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Pelratix.Client.Locking;
using Pelratix.Client.Linking;
using Pelratix.Client.Preferences;
using Pelratix.Client.Relay;
using Pelratix.Core.Identities;
using Pelratix.Core.Linking;
using Pelratix.Core.Messaging;
using Pelratix.Core.Telephony;
using Pelratix.Protocol;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Ports;
using Pelratix.Storage;
using Pelratix.Transport;
using Microsoft.Extensions.Logging;

namespace Pelratix.Client.Sessions;

public sealed partial class Session : IAsyncDisposable
{
    /// <summary>
    /// How many of the peer's latest inbound messages a report carries when none were picked.
    /// </summary>
    public const int ReportedLatest = 10;
    public const int FailuresBeforeErase = 10;
    public const int FreeFailures = 5;
    public static readonly TimeSpan DefaultNewLifetime = Choices.DefaultNewLifetime;
    public static readonly TimeSpan BurnerLifetime = TimeSpan.FromHours(8);
    public static readonly TimeSpan DefaultLockAfter = LockPolicy.DefaultLockAfter;
    public static readonly IReadOnlyList<TimeSpan> LockChoices = LockPolicy.LockChoices;
    /// <summary>
    /// ReadyTemporaryAsync refuses any other lifetime. No lifetime at all means a memory-only
    /// temporary profile.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> TemporaryLifetimes =
        [TimeSpan.FromHours(1), TimeSpan.FromHours(8), TimeSpan.FromHours(24)];
    private readonly IKeychain _keychain;
    private readonly ISettings _settings;
    private readonly DevicePaths _paths;
    private readonly TimeProvider _clock;
    private readonly IBiometrics _biometrics;
    private readonly IDeviceSecret _deviceSecret;
    private readonly SettingSeal _seal;
    private readonly HostKind _host;
    private readonly LockPolicy _lock;
    private readonly DeviceLinking _linking;
    private readonly IWording _wording;
    private readonly IWakeSubscription _wakeHost;
    private readonly WakeSubscription _wake;
    private readonly ILogger _log;
    private readonly Choices _choices;
    private readonly Conversations _conversations;
    private Identity? _identity;
    private Address? _lockedAddress;
    private Address? _ownerAddress;
    private Persona _persona;
    private int _theme;
    private OpenVault? _open;
    private Lifespan? _lifespan;
    private DateTimeOffset? _leftAt;
    private long _leftAtStamp;
    private bool _isLinkPaused;
    private bool _hasGuest;
    private bool _guestErases;
    private bool _guestDuress;

    public TimeSpan? DefaultLifetime { get => _choices.DefaultLifetime; set => _choices.DefaultLifetime = value; }
    public bool CallsThroughRelayOnly { get => _choices.CallsThroughRelayOnly; set => _choices.CallsThroughRelayOnly = value; }
    public bool FiltersObjectionable { get => _choices.FiltersObjectionable; set => _choices.FiltersObjectionable = value; }
    public bool ShowsTyping { get => _choices.ShowsTyping; set => _choices.ShowsTyping = value; }

    public Task<Func<Address, string>> NamesAsync(IEnumerable<Address> addresses,
                                                  CancellationToken cancellationToken) =>
        _conversations.NamesAsync(addresses, cancellationToken);
    public IEnumerable<Address> Mentioned(Message message) => Conversations.Mentioned(message);
    public Task ApplyDefaultLifetimeAsync(Address peer, CancellationToken cancellationToken) =>
        _conversations.ApplyDefaultLifetimeAsync(peer, cancellationToken);
    public Task ApplyDefaultLifetimeAsync(Guid group, CancellationToken cancellationToken) =>
        _conversations.ApplyDefaultLifetimeAsync(group, cancellationToken);
    public Task RenameAsync(Address peer, string? name, CancellationToken cancellationToken) =>
        _conversations.RenameAsync(peer, name, cancellationToken);
    public Task ForgetAsync(Address peer, CancellationToken cancellationToken) =>
        _conversations.ForgetAsync(peer, cancellationToken);
    public Task<bool> ForgetAsync(Guid group, CancellationToken cancellationToken) =>
        _conversations.ForgetAsync(group, cancellationToken);
    public Task ClearAsync(Address peer, CancellationToken cancellationToken) =>
        _conversations.ClearAsync(peer, cancellationToken);
    public Task ClearAsync(Guid group, CancellationToken cancellationToken) =>
        _conversations.ClearAsync(group, cancellationToken);
    public Task MuteAsync(Address peer, DateTimeOffset? until, CancellationToken cancellationToken) =>
        _conversations.MuteAsync(peer, until, cancellationToken);
    public Task MuteAsync(Guid group, DateTimeOffset? until, CancellationToken cancellationToken) =>
        _conversations.MuteAsync(group, until, cancellationToken);
    public Task MarkUnseenAsync(Address peer, bool isUnseen, CancellationToken cancellationToken) =>
        _conversations.MarkUnseenAsync(peer, isUnseen, cancellationToken);
    public Task KeepDraftAsync(Address peer, string? text, CancellationToken cancellationToken) =>
        _conversations.KeepDraftAsync(peer, text, cancellationToken);
    public Task KeepDraftAsync(Guid group, string? text, CancellationToken cancellationToken) =>
        _conversations.KeepDraftAsync(group, text, cancellationToken);
    public Task MarkUnseenAsync(Guid group, bool isUnseen, CancellationToken cancellationToken) =>
        _conversations.MarkUnseenAsync(group, isUnseen, cancellationToken);
    public Task BlockAsync(Address peer, CancellationToken cancellationToken) =>
        _conversations.BlockAsync(peer, cancellationToken);
    public Task UnblockAsync(Address peer, CancellationToken cancellationToken) =>
        _conversations.UnblockAsync(peer, cancellationToken);

    public async Task<bool> ReportAsync(Address peer, ReportReason reason,
                                        IReadOnlyList<Message> picked, Guid? group, bool isBlocking,
                                        CancellationToken cancellationToken)
    {
        IReadOnlyList<Message> source = picked.Count > 0
            ? picked
            : await _conversations.LatestFromAsync(peer, group, ReportedLatest, cancellationToken);
        // At most the last 20 are sent, each cut to 4000 characters by Disclose.
        var excerpts = source.TakeLast(20).Select(Disclose).ToArray();
        var report = new ReportSubmitted(peer.Symbols, reason, excerpts) { Group = group };
        bool isTaken = await Link.ReportAsync(report, cancellationToken);
        // Blocking happens whether or not the relay took the report.
        if (isBlocking) await BlockAsync(peer, cancellationToken);
        return isTaken;
    }

    private ReportedLetter Disclose(Message message)
    {
        // Only notes are sent as written. Any other letter is sent as the wording's preview of it.
        string text = message.Letter is Note note ? note.Body : _wording.Preview(message);
        return new ReportedLetter(message.Letter.WrittenAt,
                                  text.Length > 4000
                                      ? text[..4000] : text);
    }
    private Task _closing = Task.CompletedTask;
    private readonly SemaphoreSlim _opening = new(1, 1);

    public Session(IKeychain keychain, ISettings settings, DevicePaths paths, TimeProvider clock,
                   ILoggerFactory logging, IBiometrics biometrics, IDeviceSecret deviceSecret,
                   IWording wording, IWakeSubscription? wake = null, HostKind? host = null)
    {
        _host = host ?? new HostKind(IsLinkedOnly: false, IsWindowed: false);
        _log = logging.CreateLogger<Session>();
        _choices = new Choices(settings, Raise);
        // Conversations reads the open vault and the address on each call, so it follows whichever
        // profile is open now.
        _conversations = new Conversations(() => _open, () => Address, wording, _choices, clock, Raise);
        _keychain = keychain;
        _settings = settings;
        _paths = paths;
        _clock = clock;
        _biometrics = biometrics;
        _deviceSecret = deviceSecret;
        _wording = wording;
        _seal = new SettingSeal(() => Vault.IsKeyed(paths.Vault));
        _lock = new LockPolicy(settings, clock, _seal);
        _linking = new DeviceLinking(settings, clock);
        _linking.Changed += Raise;
        _linking.Unlinked += EraseUnlinkedAsync;
        Link = new RelayLink(logging, clock);
        Link.Changed += OnLinkChanged;
        _wakeHost = wake ?? new NoWakeSubscription();
        _wakeHost.Renewed += OnWakeRenewed;
        _wake = new WakeSubscription(_wakeHost, settings, Link, wording);
    }

    /// <summary>The UI subscribes to redraw.</summary>
    public event Action? Changed;
    /// <summary>Raised when the open vault reports that something was saved.</summary>
    public event Action? Saved;
    public int Revision { get; private set; }
    public Stage Stage { get; private set; }

    public bool IsBurner => _persona is Persona.Burner or Persona.Temporary or Persona.TemporaryBurner;
    public DateTimeOffset? BurnerExpiresAt => _lifespan?.ExpiresAt;

    /// <summary>This device's address: the linked one, the open identity's, or the lock screen's.</summary>
    public Address? Address => _linking.Link?.Address ?? _identity?.Address ?? LockScreenAddress;

    /// <summary>What the lock screen shows: the waiting temporary profile, or else the profile that
    /// was locked. Nothing while the address is to be hidden.</summary>
    private Address? LockScreenAddress =>
        _settings.Get("lock-hides-address") is not null
            ? null
            : WaitingTemporary is { } waiting ? waiting.Address : _lockedAddress;
    /// <summary>What the outside world may learn about this device.</summary>
    public PublicKeys? Keys => _linking.Link?.Identity ?? _identity?.PublicKeys;

    public RelayEndpoint? Relay { get; private set; }
    public RelayLink Link { get; }
    public AppUpdate Update => AppUpdate.Of(Link.LastStatus, _host.Platform, _host.AppVersion);

    public IArchive? Archive => _open?.Archive;
    public Correspondence? Correspondence => _open?.Correspondence;
    public Telephone? Telephone => _open?.Telephone;
    public Conference? Conference => _open?.Conference;
    public TimeProvider Clock => _clock;
    public int Theme => _theme;
    /// <summary>The profile was erased after too many failed attempts.</summary>
    public bool WasErased { get; set; }

    /// <summary>Reads what the device keeps and decides whether to show the lock screen or the
    /// welcome.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using IdentitySecret? secret = await _keychain.ReadAsync(cancellationToken);
        // A seal that can't be read is forgotten here rather than stopping start-up.
        await TryReadSealAsync(cancellationToken);
        _linking.Restore();
        if (secret is not null)
        {
            using Identity identity = Identity.Restore(secret);
            // A linked device shows the address it was linked to, not its own identity's.
            _lockedAddress = _linking.Link?.Address ?? identity.Address;
            _ownerAddress = _lockedAddress;
        }
        Relay = RelayEndpoint.FromTyped(_settings.Get("relay"));
        // The lock screen needs all three: an identity in the keychain, a relay and a vault file.
        // Missing any one of them leads to the welcome.
        Stage = secret is not null && Relay is not null && Vault.Exists(_paths.Vault)
            ? Stage.Locked : Stage.Welcome;
        // Runs after Stage is set, so an ended temporary profile is reported as ended only on the
        // lock screen.
        EraseTemporaryIfOver();
        Raise();
    }

    /// <summary>Prepares a fresh identity (including throwaways). Nothing reaches the service until
    /// the key is loaded.</summary>
    public async Task BeginAsync(bool isBurner)
    {
        _identity?.Dispose();
        _identity = await Identity.CreateAsync();
        _persona = isBurner ? Persona.Burner : Persona.Owner;
        WasUnlinked = false;
        Stage = Stage.Onboarding;
        Raise();
    }

    /// <summary>Checks the service once.</summary>
    public Task<RelayOutcome> ProbeAsync(RelayEndpoint endpoint, CancellationToken cancellationToken) =>
        RelayConnection.ProbeAsync(endpoint, cancellationToken);

    public void UseRelay(RelayEndpoint endpoint) => Relay = endpoint;

    public async Task FinishAsync(string? passcode, CancellationToken cancellationToken)
    {
        if (_identity is null || Relay is null) return;

        if (IsBurner)
        {
            // A burner expires 8 hours after it is finished. It opens on a memory archive with no
            // vault and needs no passcode.
            _lifespan = Lifespan.Until(_clock.GetUtcNow() + BurnerLifetime, BurnerLifetime, _clock);
            Open(vault: null, new MemoryArchive());
            return;
        }

        // Only non-burners need a passcode. Null or empty throws here.
        ArgumentException.ThrowIfNullOrEmpty(passcode);
        Vault? vault = (await Vault.OpenAsync(_paths.Vault, passcode, _deviceSecret, cancellationToken)).Vault;
        if (vault is null) return;

        await KeepIdentityAsync(_identity, cancellationToken);
        // Until AllowWakeAsync is answered, SubscribeToWakeAsync does nothing.
        _isWakeUnanswered = true;
        _settings.Set("relay", Relay.Address.ToString());
        await ReadSealAsync(cancellationToken);
        _lock.ForgetFailures();

        // The identity is already in the keychain at this point. A failure here only releases the
        // vault before rethrowing.
        try
        {
            await _linking.CompleteAsync(vault.Archive, cancellationToken);
            await ReadOwnerAsync(vault, cancellationToken);
        }
        catch
        {
            await vault.DisposeAsync();
            throw;
        }
        Open(vault, vault.Archive);
    }
    public async Task SetThemeAsync(int theme, CancellationToken cancellationToken)
    {
        // A temporary profile always wears TemporaryTheme. Its theme can't be changed.
        if (IsTemporary) return;
        _theme = theme;
        if (_open?.Vault is { } opened) await opened.Archive.KeepAsync("theme", Kept.Number(theme), cancellationToken);
        Raise();
    }
    public async Task<bool> EraseAsync(string? passcode, CancellationToken cancellationToken)
    {
        if (IsTemporary)
        {
            await EndTemporaryAsync();
            return true;
        }
        // Burners, and stages other than Open, erase without a passcode. A null passcode is
        // checked as an empty one.
        if (!IsBurner && Stage == Stage.Open && !await ConfirmsAsync(passcode ?? "", cancellationToken))
            return false;

        // The wake subscription is released first, then the profile is closed, then what is on
        // disk is wiped.
        await ForgetWakeAsync();
        await CloseAsync();
        await WipeAsync(cancellationToken);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        _wakeHost.Renewed -= OnWakeRenewed;
        await CloseAsync();
        await Link.DisposeAsync();
    }

    // --- Open -------------------------------------------------------------------------------------

    private void Open(Vault? vault, IArchive archive)
    {
        Self me = _linking.SelfOf(_identity!);
        // A guest or temporary profile never becomes the owner address, so locking can return the
        // lock screen to the owner.
        if (_persona is Persona.Owner or Persona.Burner)
            _ownerAddress = me.Address;
        _open = new OpenVault(vault, archive, me, _linking.KeptFor(me.Address), Link, _clock, Raise,
                              RaiseStatus, () => Saved?.Invoke(), EraseUnlinkedAsync);
        // Every newly opened profile starts with the link running.
        _isLinkPaused = false;
        WasTemporaryEnded = false;
        // Relay is non-null here: every caller of Open has checked it.
        Link.Start(Relay!, me);
        _open.StartSweeping(SweepAsync, _log);
        Stage = Stage.Open;
        Raise();
    }

    private async Task SweepAsync()
    {
        // An expired burner is erased before any lock check; it is never just locked.
        if (IsBurnerOver)
        {
            await EraseAsync(passcode: null, CancellationToken.None);
            return;
        }
        await LockIfDueAsync();
        Correspondence? correspondence = Correspondence;
        if (correspondence is null) return;
        await correspondence.RotatePrekeyAsync(CancellationToken.None);
        if (await correspondence.SweepAsync(CancellationToken.None) > 0) Raise();
        if (_open is { } open) await open.SweepAheadAsync(CancellationToken.None);
        // Resending is attempted only while connected.
        if (Link.IsConnected) await correspondence.ResendAsync(CancellationToken.None);
    }

    private void OnLinkChanged()
    {
        if (Link.IsConnected && Correspondence is { } correspondence)
        {
            Background.Forget(correspondence.PublishPrekeyAsync(CancellationToken.None), _log, "Publishing the prekey");
            Background.Forget(correspondence.ResendAsync(CancellationToken.None), _log, "Sending again");
            // The guest profile never checks the device list.
            if (!IsGuest)
                Background.Forget(_linking.CheckAsync(correspondence, () => Correspondence, CancellationToken.None), _log, "Checking the device list");
            Background.Forget(SubscribeToWakeAsync(CancellationToken.None), _log, "Subscribing to wake pushes");
        }
        RaiseStatus();
    }

    private bool IsBurnerOver => _lifespan is { } span && span.IsOver(_clock);

    /// <summary>The guest profile is open, opened with the guest passcode rather than the owner's.
    /// None of the owner's protections or settings apply while it is.</summary>
    private bool IsGuest => _persona == Persona.Guest;

    private bool LivesInMemoryOnly => _persona is Persona.Burner or Persona.TemporaryBurner;
    /// <summary>
    /// An unfinished call or conference keeps the profile from locking or pausing by itself.
    /// </summary>
    private bool IsInCall => Telephone?.Current is { IsOver: false }
        || Conference?.Current is { IsOver: false };

    private async Task KeepIdentityAsync(Identity identity, CancellationToken cancellationToken)
    {
        using IdentitySecret exported = identity.Export();
        await _keychain.WriteAsync(exported, cancellationToken);
    }
    private async Task CloseAsync()
    {
        // _open is cleared before anything stops, so callbacks from here on see no open profile.
        // Sweeping stops before the link, and the vault is disposed last.
        DropTemporary();
        OpenVault? open = _open;
        _open = null;
        open?.StopSweeping();
        await Link.StopAsync();
        if (open is not null) await open.DisposeAsync();
    }

    private async Task WipeAsync(CancellationToken cancellationToken)
    {
        // A burner has nothing on disk or in the keychain, so only the in-memory state below is
        // reset. Settings survive too.
        if (!IsBurner)
        {
            await _deviceSecret.ForgetAsync(cancellationToken);
            Vault.Erase(_paths.Vault);
            Vault.Erase(_paths.GuestVault);
            Vault.Erase(_paths.TemporaryVault);
            await _keychain.ForgetAsync(cancellationToken);
            _biometrics.Forget();
            _settings.Clear();
            _seal.Forget();
        }
        _identity?.Dispose();
        _identity = null;
        _lockedAddress = null;
        _ownerAddress = null;
        _persona = Persona.Owner;
        _lifespan = null;
        _hasGuest = false;
        _theme = 0;
        _linking.Forget();
        // After a full wipe the settings are empty. For a burner the saved relay is offered again.
        Relay = RelayEndpoint.FromTyped(_settings.Get("relay"));
        Stage = Stage.Welcome;
        Raise();
    }

    private void Raise()
    {
        // A new revision tells the UI to reload conversations; RaiseStatus only redraws.
        Revision++;
        Changed?.Invoke();
    }

    /// <summary>Redraws without bumping the revision: connection changes don't reload conversations.</summary>
    private void RaiseStatus() => Changed?.Invoke();

    // --- Device list ------------------------------------------------------------------------------

    public bool IsLinkedDevice => _linking.Link is not null;
    /// <summary>The account's current list. Absent while not open, before the first copy arrived.</summary>
    public DeviceList? Devices => Correspondence?.Devices;
    public bool WasUnlinked { get; private set; }

    /// <summary>The invitation that was scanned, if any.</summary>
    public LinkInvitation? Scanned => _linking.Scanned;
    public string? LinkCode => _linking.Handshake?.Code;

    /// <summary>Adding a device, at the new device: a fresh identity of its own and an invitation
    /// carrying only its public keys.</summary>
    public async Task<LinkInvitation> BeginLinkingAsync(RelayEndpoint relay, string name)
    {
        _identity?.Dispose();
        _identity = await Identity.CreateAsync();
        _persona = Persona.Owner;
        WasUnlinked = false;
        Relay = relay;
        LinkInvitation invitation = _linking.Invite(relay, _identity.PublicKeys, name);
        Stage = Stage.Linking;
        Raise();
        return invitation;
    }

    /// <summary>Waits for the other device to complete the link, then moves on to onboarding.</summary>
    public async Task<bool> AwaitLinkAsync(CancellationToken cancellationToken)
    {
        if (Relay is not { } relay || _identity is not { } identity) return false;
        if (!await _linking.AwaitAsync(relay, identity, cancellationToken)) return false;
        Stage = Stage.Onboarding;
        Raise();
        return true;
    }

    /// <summary>Reads a scanned invitation against this profile's relay.</summary>
    public LinkInvitation ReadInvitation(string scanned)
        => _linking.Read(scanned, Relay);

    /// <summary>Exchanges a scanned link code over the relay. True once the invitation arrived.</summary>
    public async Task<bool> ExchangeLinkCodeAsync(CancellationToken cancellationToken)
    {
        // Only an open profile that isn't the guest can exchange a link code.
        if (Stage == Stage.Open && !IsGuest && Relay is { } relay)
            return await _linking.ExchangeAsync(relay, cancellationToken);
        return false;
    }

    /// <summary>Adding a device, at the device already holding secrets and chains.</summary>
    public async Task<bool> LinkAsync(LinkInvitation invitation, CancellationToken cancellationToken)
    {
        // Burners and the guest profile can't add devices.
        if (Stage != Stage.Open || IsBurner || IsGuest
            || _identity is not { } identity || Relay is not { } relay
            || _open is not { } open) return false;
        return await _linking.LinkAsync(invitation, identity, relay, open.Correspondence, open.Archive,
            cancellationToken);
    }

    /// <summary>Removing a device other than this one.</summary>
    public async Task<bool> UnlinkAsync(DeviceId device, CancellationToken cancellationToken)
    {
        if (IsGuest) return false;
        return _identity is { } identity && _open is { } open
            && await _linking.UnlinkAsync(device, identity, open.Correspondence, cancellationToken);
    }

    /// <summary>
    /// This device was removed from the account. WasUnlinked is set after the wipe, and the raise
    /// after that lets the UI tell the user.
    /// </summary>
    private async Task EraseUnlinkedAsync()
    {
        await ForgetWakeAsync();
        await CloseAsync();
        await WipeAsync(CancellationToken.None);
        WasUnlinked = true;
        Raise();
    }

    // --- Time away --------------------------------------------------------------------------------

    /// <summary>The app came back into view.</summary>
    public event Action? Returned;
    /// <summary>The app went out of view.</summary>
    public event Action? Left;
    /// <summary>The app is out of view. Cleared on return.</summary>
    public bool IsAway { get; private set; }

    /// <summary>Whether the profile may be shown: not while away, unless the host keeps a window.</summary>
    public bool IsInSight => !IsAway || _host.IsWindowed;

    public TimeSpan LockAfter { get => _lock.LockAfter; set => _lock.LockAfter = value; }

    /// <summary>The app went out of view: it locks once <see cref="LockAfter"/> has passed, at once when that is none.</summary>
    public async Task LeaveAsync()
    {
        // Leaving twice keeps the first moment, so the grace period isn't restarted.
        if (IsAway) return;
        (_leftAt, _leftAtStamp, IsAway) = (_clock.GetUtcNow(), _clock.GetTimestamp(), true);
        Left?.Invoke();
        await LockIfDueAsync();
    }

    public async Task ReturnAsync()
    {
        // Decided before _leftAt is cleared, because IsLockDue needs it.
        bool isLockDue = IsLockDue;
        _leftAt = null;
        IsAway = false;
        if (isLockDue) await LockAsync();
        else if (Correspondence is { } correspondence
                 && await correspondence.SweepAsync(CancellationToken.None) > 0) Raise();
        Returned?.Invoke();
    }

    /// <summary>Locks the profile if its grace period ran out while it was in the background.</summary>
    public async Task LockIfDueAsync()
    {
        if (IsLockDue) await LockAsync();
    }

    private bool IsLockDue => CanLockByItself && _leftAt is { } left
        && _lock.IsLockDue(left, _clock.GetElapsedTime(_leftAtStamp));

    /// <summary>Stops the relay link while away, so nothing listens at the address until
    /// <see cref="ResumeLink"/>.</summary>
    public async Task PauseLinkAsync()
    {
        // Never paused during a call, in a windowed host, while not away, or twice.
        if (Stage != Stage.Open || IsInCall || _isLinkPaused || !IsAway || _host.IsWindowed) return;
        _isLinkPaused = true;
        await Link.StopAsync();
        // Returned meanwhile: start again rather than stay paused.
        if (!IsAway) ResumeLink();
    }

    public void ResumeLink()
    {
        if (!_isLinkPaused) return;
        _isLinkPaused = false;
        if (Stage == Stage.Open && Relay is { } relay && _identity is { } identity)
            Link.Start(relay, _linking.SelfOf(identity));
    }

    /// <summary>The device's screen was locked: locks the profile unless it can't lock by itself.</summary>
    public Task ScreenLockedAsync() => CanLockByItself ? LockAsync() : Task.CompletedTask;
    /// <summary>The user asked to lock now: locks the profile unless it can't lock by itself.</summary>
    public Task LockNowAsync() => CanLockByItself ? LockAsync() : Task.CompletedTask;

    public async Task LockAsync()
    {
        // Cleared so a later LockIfDueAsync doesn't lock again.
        _leftAt = null;
        // A memory-only profile can't be reopened, so locking it erases it.
        if (LivesInMemoryOnly)
        {
            await EraseAsync(passcode: null, CancellationToken.None);
            return;
        }
        if (IsTemporary)
        {
            await LeaveTemporaryAsync(isEnded: false);
            return;
        }
        // A guest profile locks back to the owner's address, so the guest's never shows on the
        // lock screen.
        _lockedAddress = IsGuest ? _ownerAddress : Address;
        _persona = Persona.Owner;
        // The stage turns Locked and redraws before closing finishes. The next open waits on
        // _closing. The identity is disposed only after the close.
        Task closing = CloseAsync();
        _closing = closing;
        Stage = Stage.Locked;
        Raise();
        await closing;
        _identity?.Dispose();
        _identity = null;
    }

    private bool CanLockByItself =>
        Stage == Stage.Open && !LivesInMemoryOnly && !IsInCall;

    public bool ErasesAfterFailures
    {
        // The guest profile keeps its own flag, apart from the owner's lock policy.
        get => IsGuest ? _guestErases : _lock.ErasesAfterFailures;
        set
        {
            if (!IsGuest)
                _lock.ErasesAfterFailures = value;
            else
            {
                // Held with the rest of the guest's own records.
                _guestErases = value;
                Background.Forget(KeepAsync("erases-after-failures", Kept.Flag(value), CancellationToken.None),
                                  _log, "Keeping a guest setting");
            }
        }
    }

    /// <summary>Whether a duress code is set.</summary>
    public bool HasDuressCode => IsGuest ? _guestDuress : _lock.HasDuressCode;

    /// <summary>A guest profile exists. Never true while the guest profile itself is open.</summary>
    public bool HasGuestProfile => !IsGuest && _hasGuest;

    /// <summary>Sets the duress code. It may be neither this profile's passcode nor the guest
    /// profile's.</summary>
    public async Task<bool> SetDuressCodeAsync(string code, CancellationToken cancellationToken)
    {
        // Burners get no duress code. A code that opens this profile is refused, since unlocking
        // tries it as a passcode first.
        if (IsBurner || string.IsNullOrEmpty(code) || await ConfirmsAsync(code, cancellationToken))
            return false;
        // The same goes for the guest passcode.
        if (HasGuestProfile && await Vault.AcceptsAsync(_paths.GuestVault, code, _deviceSecret, cancellationToken))
            return false;

        // The guest path always reports the code as set.
        bool isSet = true;
        if (IsGuest)
        {
            _guestDuress = true;
            await KeepAsync("duress-code", Kept.Flag(true), cancellationToken);
        }
        else
        {
            // The owner's duress code is stretched the way the vault is, or freshly when the vault
            // has no stretch.
            isSet = await _lock.SetDuressCodeAsync(code, Vault.StretchOf(_paths.Vault) ?? KeyStretch.Fresh(),
                                                   cancellationToken);
        }
        Raise();
        return isSet;
    }

    public async Task<bool> RemoveDuressCodeAsync(string passcode, CancellationToken cancellationToken)
    {
        if (!await ConfirmsAsync(passcode, cancellationToken)) return false;
        if (IsGuest)
        {
            _guestDuress = false;
            await KeepAsync("duress-code", Kept.Flag(false), cancellationToken);
        }
        else
        {
            _lock.RemoveDuressCode();
        }
        Raise();
        return true;
    }

    /// <summary>Stops the profile from being erased by further failures.</summary>
    public async Task<bool> StopErasingAsync(string passcode, CancellationToken cancellationToken)
    {
        if (!await ConfirmsAsync(passcode, cancellationToken)) return false;
        ErasesAfterFailures = false;
        Raise();
        return true;
    }

    /// <summary>Sets up a guest profile: confirms the owner's passcode first, and the guest passcode
    /// must differ from it and from the duress code.</summary>
    public async Task<bool> SetGuestProfileAsync(string passcode, string guestPasscode,
                                                 CancellationToken cancellationToken)
    {
        // The owner's passcode is confirmed first. A second guest profile is refused.
        if (!await IsOwnerAskingAsync(passcode, cancellationToken) || _hasGuest) return false;
        if (!await IsNewGuestPasscodeAsync(passcode, guestPasscode, cancellationToken)) return false;
        if (_open?.Vault is not { } vault || Vault.StretchOf(_paths.Vault) is not { } stretch)
            return false;

        byte[] key = await GuestSlot.CreateAsync(_paths.GuestVault, guestPasscode, _deviceSecret, stretch,
                                                 cancellationToken);
        // The guest key is zeroed even when keeping it fails.
        try { await vault.Archive.KeepAsync("guest-key", key, cancellationToken); }
        finally { CryptographicOperations.ZeroMemory(key); }
        _hasGuest = true;
        // The lock screen no longer shows the address.
        _settings.Set("lock-hides-address", Boolean.TrueString);
        // Biometric unlock opens the guest profile from now on.
        if (_biometrics.Kind != BiometryKind.None)
            await _biometrics.RememberAsync(guestPasscode, _wording.ProtectionPrompt, cancellationToken);
        Raise();
        return true;
    }

    /// <summary>Replaces the guest passcode, keeping the guest profile's data.</summary>
    public async Task<bool> ChangeGuestPasscodeAsync(string passcode, string guestPasscode,
                                                     CancellationToken cancellationToken)
    {
        // Changing needs an existing guest profile, which is the reverse of setting one up.
        if (!await IsOwnerAskingAsync(passcode, cancellationToken) || !_hasGuest) return false;
        if (!await IsNewGuestPasscodeAsync(passcode, guestPasscode, cancellationToken)) return false;
        if (_open?.Vault is not { } vault || Vault.StretchOf(_paths.Vault) is not { } stretch)
            return false;
        // Without the kept guest key the slot can't be rewrapped, so nothing changes.
        byte[]? key = await vault.Archive.KeptAsync("guest-key", cancellationToken);
        if (key is null) return false;
        try
        {
            await Vault.RewrapAsync(_paths.GuestVault, key, guestPasscode, _deviceSecret, stretch,
                                    cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        // Remembering follows the new passcode, or the old one would keep working behind
        // the owner's back.
        if (_biometrics.IsRemembered)
            await _biometrics.RememberAsync(guestPasscode, _wording.ProtectionPrompt, cancellationToken);
        Raise();
        return true;
    }

    public async Task<bool> RemoveGuestProfileAsync(string passcode, CancellationToken cancellationToken)
    {
        if (!await IsOwnerAskingAsync(passcode, cancellationToken) || !_hasGuest) return false;
        if (_open?.Vault is not { } vault || Vault.StretchOf(_paths.Vault) is not { } stretch)
            return false;

        // The guest slot is replaced by a blank one before the key is forgotten.
        await GuestSlot.CreateBlankAsync(_paths.GuestVault, _deviceSecret, stretch, cancellationToken);
        await vault.Archive.ForgetKeptAsync("guest-key", cancellationToken);
        _hasGuest = false;
        _settings.Set("lock-hides-address", null);
        // Everything remembered is forgotten, since while a guest profile existed it held the
        // guest passcode.
        _biometrics.Forget();
        Raise();
        return true;
    }

    /// <summary>
    /// Linked devices and linked-only hosts get neither a guest nor a temporary profile.
    /// </summary>
    private bool CanHaveGuest => !_host.IsLinkedOnly && !IsLinkedDevice;

    private async Task<bool> IsOwnerAskingAsync(string passcode, CancellationToken cancellationToken) =>
        await ConfirmsAsync(passcode, cancellationToken) && Stage == Stage.Open && !IsBurner
        && !IsGuest && CanHaveGuest;

    private async Task<bool> IsNewGuestPasscodeAsync(string passcode, string guestPasscode,
                                                     CancellationToken cancellationToken) =>
        !string.IsNullOrEmpty(guestPasscode) && !string.Equals(passcode, guestPasscode, StringComparison.Ordinal)
        && !await _lock.IsDuressCodeAsync(guestPasscode, cancellationToken);

    /// <summary>Keeps a setting in the guest profile's own archive; does nothing for the owner.</summary>
    private async Task KeepAsync(string name, byte[]? value, CancellationToken cancellationToken)
    {
        // The owner's settings are kept elsewhere. Only the guest's go into its archive.
        if (!IsGuest) return;
        if (_open?.Vault is { } vault)
            await vault.Archive.KeepAsync(name, value, cancellationToken);
    }

    // --- Temporary profiles -----------------------------------------------------------------------

    /// <summary>The theme a temporary profile wears.</summary>
    public const int TemporaryTheme = 1000;
    private Identity? _readied;
    private TimeSpan? _readiedLifetime;
    private int _profileTheme;

    /// <summary>Whether a temporary profile is open.</summary>
    public bool IsTemporary => _persona is Persona.Temporary or Persona.TemporaryBurner;
    /// <summary>The address of the prepared temporary profile. Null when none is prepared.</summary>
    public Address? TemporaryAddress => _readied?.Address;
    /// <summary>The lifetime chosen for the prepared temporary profile. Null when none is prepared or
    /// no duration was chosen.</summary>
    public TimeSpan? TemporaryLifetime => _readied is null ? null : _readiedLifetime;

    /// <summary>Only from an open main profile that isn't a burner, can have a guest, and isn't in a
    /// call.</summary>
    public bool CanStartTemporary => Stage == Stage.Open && !IsBurner && CanHaveGuest && !IsInCall;
    public DateTimeOffset? WaitingTemporaryExpiresAt => Stage == Stage.Locked ? WaitingTemporary?.Until : null;
    /// <summary>A temporary profile has ended.</summary>
    public bool WasTemporaryEnded { get; private set; }

    private sealed record Waiting(Address Address, DateTimeOffset Until);

    private Waiting? WaitingTemporary
    {
        get
        {
            // Read from the settings, so the lock screen can show it with no vault open.
            if (_settings.Get("temporary-address") is not { } symbols
                || !Pelratix.Core.Identities.Address.TryParse(symbols, out Address address))
                return null;
            if (MomentOf("temporary-since") is not { } since || MomentOf("temporary-until") is not { } until)
                return null;
            // A window that hasn't begun yet or has ended counts as none.
            return IsOver(since, until) ? null : new Waiting(address, until);
        }
    }

    /// <summary>Prepares the keys for a temporary profile while the current one is open. The
    /// lifetime, if given, must be one of <see cref="TemporaryLifetimes"/>.</summary>
    public async Task<bool> ReadyTemporaryAsync(TimeSpan? lifetime)
    {
        // A null lifetime is allowed and means a memory-only temporary profile.
        if (!CanStartTemporary || lifetime is { } chosen && !TemporaryLifetimes.Contains(chosen))
            return false;
        // Created before the old one is dropped, so a failed creation leaves the prepared profile
        // as it was.
        Identity identity = await Identity.CreateAsync();
        DropTemporary();
        _readied = identity;
        _readiedLifetime = lifetime;
        Raise();
        return true;
    }

    public void DropTemporary()
    {
        if (_readied is null) return;
        _readied.Dispose();
        _readied = null;
        Raise();
    }

    /// <summary>Closes the current profile and opens the prepared temporary one.</summary>
    public async Task<bool> StartTemporaryAsync(CancellationToken cancellationToken)
    {
        if (!CanStartTemporary || _readied is not { } readied || Relay is null) return false;
        TimeSpan? lifetime = _readiedLifetime;
        DateTimeOffset now = _clock.GetUtcNow();
        // A chosen lifetime keeps the profile on disk. Without one it lives in memory only.
        Vault? kept = lifetime is { } chosen
            ? await KeepTemporaryAsync(readied, now, now + chosen, cancellationToken)
            : null;
        // If keeping it failed, the current profile stays open and the prepared keys stay ready.
        if (lifetime is not null && kept is null) return false;
        _readied = null;

        _lockedAddress = IsGuest ? _ownerAddress : Address;
        // Saved so that leaving the temporary profile restores the theme.
        _profileTheme = _theme;
        _persona = Persona.Owner;
        _leftAt = null;
        await CloseAsync();
        _identity?.Dispose();
        _identity = readied;
        // Without a lifetime expiresAt is null, so Wear sets no lifespan and makes it a
        // TemporaryBurner.
        Wear(lifetime is { } span ? now + span : null, lifetime: lifetime ?? BurnerLifetime);
        Open(kept, (IArchive?)kept?.Archive ?? new MemoryArchive());
        return true;
    }

    public Task EndTemporaryAsync()
        => IsTemporary ? LeaveTemporaryAsync(isEnded: true) : Task.CompletedTask;

    private async Task LeaveTemporaryAsync(bool isEnded)
    {
        // Disposed only once closing has finished.
        Identity? left = _identity;
        _identity = null;
        // Only ending forgets the settings. Locking leaves the waiting profile for the lock
        // screen.
        if (isEnded) ForgetWaitingTemporary();
        Task closing = isEnded ? CloseAndEraseTemporaryAsync() : CloseAsync();
        _closing = closing;
        _persona = Persona.Owner;
        _lifespan = null;
        WasTemporaryEnded = isEnded;
        // The main profile's theme comes back for the lock screen.
        _theme = _profileTheme;
        Stage = Stage.Locked;
        Raise();
        await closing;
        left?.Dispose();
    }

    private async Task CloseAndEraseTemporaryAsync()
    {
        await CloseAsync();
        // Erased only after the close has released the vault.
        Vault.Erase(_paths.TemporaryVault);
    }

    /// <summary>Creates the temporary profile's vault with the identity in it, keeps its key and
    /// times in the current profile's archive, and notes its address and times in the settings.
    /// Absent when there is no open vault to keep it in.</summary>
    private async Task<Vault?> KeepTemporaryAsync(Identity identity, DateTimeOffset since, DateTimeOffset until,
                                                  CancellationToken cancellationToken)
    {
        if (_open?.Vault is not { } profile || Vault.StretchOf(_paths.Vault) is not { } stretch) return null;
        Vault vault = await Vault.CreateBlankAsync(_paths.TemporaryVault, _deviceSecret, stretch, cancellationToken);
        // The key is copied before the writes and zeroed in finally, whether or not they fail.
        byte[] key = vault.CopyKey();
        try
        {
            await GuestSlot.KeepIdentityAsync(vault.Archive, identity, cancellationToken);
            await profile.Archive.KeepAsync("temporary-key", key, cancellationToken);
            await profile.Archive.KeepAsync("temporary-since", Kept.Moment(since), cancellationToken);
            await profile.Archive.KeepAsync("temporary-until", Kept.Moment(until), cancellationToken);
        }
        catch
        {
            // A failed write leaves no half-made temporary vault. The settings have not been
            // touched yet.
            await vault.DisposeAsync();
            Vault.Erase(_paths.TemporaryVault);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        // The settings are written only once the archive holds the key and times. The lock screen
        // reads them.
        _settings.Set("temporary-address", identity.Address.Symbols);
        // UTC ticks in invariant digits, read back by MomentOf.
        _settings.Set("temporary-since", since.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _settings.Set("temporary-until", until.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return vault;
    }

    /// <summary>Reopens a saved temporary profile if one is there and still running. False when there
    /// isn't one, when it has ended or its material is gone - the caller falls back to the main
    /// profile either way.</summary>
    private async Task<bool> ResumeTemporaryAsync(Vault profile, CancellationToken cancellationToken)
    {
        // Nothing kept means no temporary profile was saved.
        if (await profile.Archive.KeptAsync("temporary-key", cancellationToken) is not { } key) return false;
        Vault? vault;
        DateTimeOffset? since;
        DateTimeOffset? until;
        try
        {
            since = Kept.Moment(await profile.Archive.KeptAsync("temporary-since", cancellationToken));
            until = Kept.Moment(await profile.Archive.KeptAsync("temporary-until", cancellationToken));
            vault = await Vault.OpenWithKeyAsync(_paths.TemporaryVault, key, _deviceSecret, cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        bool isRunning = since is { } start && until is { } finish && !IsOver(start, finish);
        // The identity is read only while the window runs. An ended one leaves secret null and is
        // forgotten below.
        IdentitySecret? secret = vault is not null && isRunning
            ? await GuestSlot.IdentityAsync(vault.Archive, cancellationToken) : null;
        try
        {
            // Ended, or its material is missing: forget it.
            if (vault is null || secret is null || until is not { } expires || since is not { } started)
            {
                await ForgetTemporaryAsync(profile.Archive, vault, cancellationToken);
                return false;
            }
            _profileTheme = _theme;
            // The main vault is disposed only once the temporary one is sure to open. From here
            // the temporary profile is the open one.
            await profile.DisposeAsync();
            _identity?.Dispose();
            _identity = Identity.Restore(secret);
            // The lifetime is until minus since: 10:00 to 18:00 gives 8 hours.
            Wear(expires, expires - started);
            await vault.Archive.SweepAsync(_clock.GetUtcNow(), cancellationToken);
            Open(vault, vault.Archive);
            return true;
        }
        finally { secret?.Dispose(); }
    }

    /// <summary>A temporary profile that has ended - or whose material is gone.</summary>
    private async Task ForgetTemporaryAsync(SqliteArchive profile, Vault? vault, CancellationToken cancellationToken)
    {
        // The vault file and settings are removed only when the vault opened. Otherwise only the
        // kept records go.
        if (vault is not null)
        {
            await vault.DisposeAsync();
            Vault.Erase(_paths.TemporaryVault);
            ForgetWaitingTemporary();
        }
        await profile.ForgetKeptAsync("temporary-key", cancellationToken);
        await profile.ForgetKeptAsync("temporary-since", cancellationToken);
        await profile.ForgetKeptAsync("temporary-until", cancellationToken);
    }

    private void Wear(DateTimeOffset? expiresAt, TimeSpan lifetime)
    {
        // No expiry means memory-only.
        _persona = expiresAt is null ? Persona.TemporaryBurner : Persona.Temporary;
        _lifespan = expiresAt is { } expires ? Lifespan.Until(expires, lifetime, _clock) : null;
        _theme = TemporaryTheme;
    }
    private void EraseTemporaryIfOver()
    {
        // Returns when nothing is noted or the noted profile still runs. Otherwise it has ended.
        if (_settings.Get("temporary-address") is null || WaitingTemporary is not null) return;
        Vault.Erase(_paths.TemporaryVault);
        ForgetWaitingTemporary();
        // Reported as ended only when the lock screen will show it.
        WasTemporaryEnded = Stage == Stage.Locked;
    }
    private void ForgetWaitingTemporary()
    {
        _settings.Set("temporary-address", null);
        _settings.Set("temporary-since", null);
        _settings.Set("temporary-until", null);
    }
    private bool IsOver(DateTimeOffset since, DateTimeOffset until)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // With since 10:00 and until 18:00, both 09:59 and 18:00 count as over; a clock set back
        // counts too.
        return now >= until || now < since;
    }
    private DateTimeOffset? MomentOf(string key) =>
        long.TryParse(_settings.Get(key), System.Globalization.NumberStyles.None,
                      System.Globalization.CultureInfo.InvariantCulture, out long ticks)
            ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    /// <summary>The guesses left before the profile is erased, or null when a failure can't end it
    /// by itself.</summary>
    public int? AttemptsBeforeErase => _lock.AttemptsBeforeErase;

    /// <summary>The wait before another attempt. Absent until the seal has been read.</summary>
    public TimeSpan? Wait => _seal.IsReady ? _lock.Wait : null;

    public BiometryKind Biometry => IsBurner ? BiometryKind.None : _biometrics.Kind;
    public bool UsesBiometrics => !IsBurner && _biometrics.IsRemembered;

    /// <summary>Opens the owner's or the guest profile the passcode fits. Otherwise a duress code
    /// starts over, and anything else counts as a failure.</summary>
    /// <remarks>The attempt is counted as a failure before the passcode is checked, so cutting the
    /// power during a check gives no free guess; opening forgets the failures again.</remarks>
    public async Task<Unlocking> UnlockAsync(string passcode, CancellationToken cancellationToken)
    {
        // Already open: nothing is tried and nothing is counted.
        if (Stage == Stage.Open) return Unlocking.Opened;
        if (await IsWaitingAsync(cancellationToken)) return Unlocking.Waiting;

        // TryOpenOnceAsync takes this back only on an error. A wrong passcode or the duress code
        // leaves it counted.
        _lock.CountFailure();
        StretchedPasscode? stretched = await StretchAsync(passcode, cancellationToken);
        try
        {
            // The owner and guest profiles are tried before the duress code, so a passcode that
            // opens either is never treated as duress.
            if (await TryOpenOnceAsync(passcode, stretched, cancellationToken)) return await OpenedAsync();
            if (await _lock.IsDuressCodeAsync(passcode, stretched, cancellationToken))
            {
                await StartOverAsync(passcode, cancellationToken);
                return Unlocking.Opened;
            }
            return await RefuseAsync(cancellationToken);
        }
        finally { stretched?.Dispose(); }
    }

    /// <summary>Unlocks with the remembered passcode. A remembered passcode that no longer opens
    /// anything is forgotten and reported as cancelled.</summary>
    public async Task<Unlocking> UnlockWithBiometricsAsync(CancellationToken cancellationToken)
    {
        if (Stage == Stage.Open) return Unlocking.Opened;
        if (await IsWaitingAsync(cancellationToken)) return Unlocking.Waiting;

        string? passcode = await _biometrics.RecallAsync(_wording.UnlockPrompt, cancellationToken);
        if (passcode is null) return Unlocking.Cancelled;
        StretchedPasscode? stretched = await StretchAsync(passcode, cancellationToken);
        try
        {
            // OpenOnceAsync counts no failure, so there is nothing to take back.
            if (await OpenOnceAsync(passcode, stretched, cancellationToken)) return await OpenedAsync();
            // A rejected remembered passcode isn't a guess, and doesn't count as one.
            _biometrics.Forget();
            Raise();
            return Unlocking.Cancelled;
        }
        finally { stretched?.Dispose(); }
    }

    /// <summary>Remembers a passcode for biometric unlock once it checks out: the guest passcode
    /// while a guest profile exists, otherwise this profile's own.</summary>
    public async Task<bool> UseBiometricsAsync(string passcode, CancellationToken cancellationToken)
    {
        // While a guest profile exists, what is remembered is the guest passcode, so it must open
        // the guest vault.
        bool isMaster = _hasGuest && !IsGuest
            ? await Vault.AcceptsAsync(_paths.GuestVault, passcode, _deviceSecret, cancellationToken)
            : await ConfirmsAsync(passcode, cancellationToken);
        if (IsBurner || !isMaster) return false;
        bool remembered = await _biometrics.RememberAsync(passcode, _wording.ProtectionPrompt, cancellationToken);
        Raise();
        return remembered;
    }

    /// <summary>Confirms with the remembered passcode. False when nothing is remembered, the prompt
    /// is declined, or the stored passcode doesn't check out.</summary>
    public async Task<bool> ConfirmWithBiometricsAsync(CancellationToken cancellationToken)
    {
        if (!UsesBiometrics || await _biometrics.RecallAsync(_wording.DeviceConfirmPrompt, cancellationToken)
            is not { } passcode)
            return false;
        return await ConfirmsAsync(passcode, cancellationToken);
    }

    /// <summary>Forgets the remembered passcode.</summary>
    public void StopUsingBiometrics()
    {
        _biometrics.Forget();
        Raise();
    }

    /// <summary>Whether the passcode opens the open profile: the guest's own while the guest profile
    /// is open, the owner's otherwise. Burners accept anything.</summary>
    public Task<bool> ConfirmsAsync(string passcode, CancellationToken cancellationToken) =>
        _persona == Persona.Burner ? Task.FromResult(true)
                 : Vault.AcceptsAsync(IsGuest ? _paths.GuestVault : _paths.Vault, passcode, _deviceSecret,
                                      cancellationToken);

    /// <remarks>One attempt at a time. A waiter checks again once it gets its turn, in case the
    /// profile was opened meanwhile.</remarks>
    private async Task<bool> OpenOnceAsync(string passcode, StretchedPasscode? stretched, CancellationToken cancellationToken)
    {
        await _opening.WaitAsync(cancellationToken);
        // A waiter whose turn comes after another attempt opened the profile returns true without
        // trying.
        try { return Stage == Stage.Open || await OpenVaultAsync(passcode, stretched, cancellationToken); }
        finally { _opening.Release(); }
    }

    private async Task<Unlocking> OpenedAsync()
    {
        // Opened while away: lock again at once if the policy says so.
        if (IsAway && _lock.LocksAtOnce && CanLockByItself) await LockAsync();
        return Unlocking.Opened;
    }

    /// <summary>An attempt that failed with an error is not counted as a failure.</summary>
    private async Task<bool> TryOpenOnceAsync(string passcode, StretchedPasscode? stretched,
                                              CancellationToken cancellationToken)
    {
        try { return await OpenOnceAsync(passcode, stretched, cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _lock.TakeBackFailure();
            throw;
        }
    }

    private async Task<bool> OpenVaultAsync(string passcode, StretchedPasscode? stretched,
                                            CancellationToken cancellationToken)
    {
        // Waits for a previous lock or leave to finish closing, so the vault isn't opened while it
        // is still being released.
        await _closing;
        // The owner vault is tried first. The same stretched passcode is reused for the guest
        // slot, which is created with the owner's stretch.
        if ((await Vault.OpenAsync(_paths.Vault, passcode, _deviceSecret, stretched, cancellationToken)).Vault
            is { } vault)
        {
            return await OpenOwnerAsync(vault, cancellationToken);
        }
        if (CanHaveGuest && Vault.IsKeyed(_paths.GuestVault)
            && await Vault.OpenAsync(_paths.GuestVault, passcode, _deviceSecret, stretched, cancellationToken)
                is { Vault: { } guest })
        {
            return await OpenGuestAsync(guest, cancellationToken);
        }
        return false;
    }

    private async Task<bool> OpenOwnerAsync(Vault vault, CancellationToken cancellationToken)
    {
        // No identity in the keychain or no relay: nothing to open with.
        using IdentitySecret? secret = await _keychain.ReadAsync(cancellationToken);
        // The vault opened but can't be used, so it is released and the attempt fails.
        if (secret is null || Relay is null)
        {
            await vault.DisposeAsync();
            return false;
        }
        // The seal is read before the failures are forgotten.
        await ReadSealAsync(cancellationToken);
        _lock.ForgetFailures();
        _identity?.Dispose();
        _identity = Identity.Restore(secret);
        await ReadOwnerAsync(vault, cancellationToken);
        // A running temporary profile opens instead of the owner's. The owner vault is disposed
        // inside.
        if (await ResumeTemporaryAsync(vault, cancellationToken)) return true;
        await vault.Archive.SweepAsync(_clock.GetUtcNow(), cancellationToken);
        Open(vault, vault.Archive);
        return true;
    }

    /// <summary>Opens the guest profile with the identity and settings kept in its own vault.</summary>
    private async Task<bool> OpenGuestAsync(Vault vault, CancellationToken cancellationToken)
    {
        using IdentitySecret? secret = await GuestSlot.IdentityAsync(vault.Archive, cancellationToken);
        if (secret is null || Relay is null)
        {
            await vault.DisposeAsync();
            return false;
        }
        await ReadSealAsync(cancellationToken);
        _lock.ForgetFailures();
        _identity?.Dispose();
        _identity = Identity.Restore(secret);
        // Set before ResumeTemporaryAsync, so a temporary profile started from the guest profile
        // returns to it.
        _persona = Persona.Guest;
        // No guest profile within the guest profile.
        _hasGuest = false;
        _theme = Kept.Number(await vault.Archive.KeptAsync("theme", cancellationToken)) ?? default;
        _guestErases = Kept.Flag(await vault.Archive.KeptAsync("erases-after-failures", cancellationToken))
            ?? _lock.ErasesAfterFailures;
        _guestDuress = Kept.Flag(await vault.Archive.KeptAsync("duress-code", cancellationToken)) ?? default;
        _guestWake = Kept.Flag(await vault.Archive.KeptAsync("wake-signals", cancellationToken)) ?? _wake.IsAllowed;
        if (await ResumeTemporaryAsync(vault, cancellationToken)) return true;
        await vault.Archive.SweepAsync(_clock.GetUtcNow(), cancellationToken);
        Open(vault, vault.Archive);
        return true;
    }

    /// <summary>Reads what the owner's profile keeps: its theme and whether a guest profile exists.
    /// Where a guest profile may be had but its slot isn't keyed, a blank slot is created and the
    /// guest profile counts as gone.</summary>
    private async Task ReadOwnerAsync(Vault vault, CancellationToken cancellationToken)
    {
        _persona = Persona.Owner;
        _theme = Kept.Number(await vault.Archive.KeptAsync("theme", cancellationToken)) ?? default;
        // A guest profile exists exactly when its key is kept.
        _hasGuest = await vault.Archive.KeptAsync("guest-key", cancellationToken) is not null;
        // Nothing to do when guests aren't possible, the slot is already keyed, or the vault has
        // no stretch.
        if (!CanHaveGuest || Vault.IsKeyed(_paths.GuestVault)
            || Vault.StretchOf(_paths.Vault) is not { } stretch)
            return;
        // An unkeyed slot is made blank, and any kept key is dropped since it opens nothing now.
        await GuestSlot.CreateBlankAsync(_paths.GuestVault, _deviceSecret, stretch, cancellationToken);
        if (_hasGuest) await vault.Archive.ForgetKeptAsync("guest-key", cancellationToken);
        _hasGuest = false;
    }

    /// <summary>
    /// Null when the vault has no stretch; opening then works from the plain passcode.
    /// </summary>
    private async Task<StretchedPasscode?> StretchAsync(string passcode, CancellationToken cancellationToken)
        => Vault.StretchOf(_paths.Vault) is { } stretch ? await stretch.StretchAsync(passcode, cancellationToken) : null;

    /// <summary>Whether the next attempt has to wait; the seal is read first, so that the wait is known.</summary>
    private async Task<bool> IsWaitingAsync(CancellationToken cancellationToken)
    {
        if (!_seal.IsReady) await TryReadSealAsync(cancellationToken);
        // Wait stays null while the seal can't be read, so no wait is imposed then.
        return Wait is not null;
    }

    /// <summary>Reads the device secret and opens the seal with it.</summary>
    private async Task ReadSealAsync(CancellationToken cancellationToken)
    {
        // The secret is zeroed even when using it throws.
        byte[] secret = await Pelratix.Storage.DeviceSecrets.ReadValidAsync(_deviceSecret, cancellationToken);
        try { _seal.Use(secret); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>Reads the seal, forgetting it instead when that fails.</summary>
    private async Task TryReadSealAsync(CancellationToken cancellationToken)
    {
        try { await ReadSealAsync(cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Forgetting leaves the seal not ready, so Wait stays null.
            _seal.Forget();
        }
    }

    /// <summary>The duress code was entered: everything is wiped and, unless this build is
    /// linked-only, a fresh profile with the same passcode and relay takes its place.</summary>
    private async Task StartOverAsync(string passcode, CancellationToken cancellationToken)
    {
        // Taken before the wipe, which rereads Relay from cleared settings.
        RelayEndpoint? relay = Relay;
        await ForgetWakeAsync();
        await CloseAsync();
        await WipeAsync(cancellationToken);
        // Linked-only hosts, or a wipe with no relay, end at the welcome.
        if (relay is null || _host.IsLinkedOnly) return;

        await BeginAsync(isBurner: false);
        UseRelay(relay);
        await FinishAsync(passcode, cancellationToken);
    }

    private async Task<Unlocking> RefuseAsync(CancellationToken cancellationToken)
    {
        // Attempts left: only the wrong passcode is reported.
        if (!_lock.HasRunOutOfAttempts) return Unlocking.WrongPasscode;
        // Reached only while not open, so there is no vault to close.
        await ForgetWakeAsync();
        await WipeAsync(cancellationToken);
        WasErased = true;
        return Unlocking.Erased;
    }

    private bool _guestWake;
    private bool _isWakeUnanswered;

    public bool WakeSignals
    {
        get => IsGuest ? _guestWake : _wake.IsAllowed;
        set
        {
            if (IsGuest) _guestWake = value;
            else _wake.IsAllowed = value;
        }
    }

    /// <summary>Answers whether wake pushes are allowed. A guest profile keeps its answer in its own
    /// archive and has no subscription of its own.</summary>
    public async Task AllowWakeAsync(bool isAllowed, CancellationToken cancellationToken)
    {
        if (IsGuest)
        {
            // The guest's answer is yes only when the platform agrees too.
            _guestWake = isAllowed && await _wakeHost.AskAsync(cancellationToken);
            await KeepAsync("wake-signals", Kept.Flag(_guestWake), cancellationToken);
            Raise();
            return;
        }
        // From here SubscribeToWakeAsync may act.
        _isWakeUnanswered = false;
        await _wake.AllowAsync(isAllowed, cancellationToken);
        // Subscribe when allowed, otherwise release the subscription at the service too.
        Background.Forget(WakeSignals ? SubscribeToWakeAsync(CancellationToken.None)
                                      : _wake.ForgetAsync(CancellationToken.None), _log, "Changing wake pushes");
        Raise();
    }

    /// <summary>Subscribes again when the platform renews, if connected.</summary>
    private void OnWakeRenewed()
    {
        if (Link.IsConnected) Background.Forget(SubscribeToWakeAsync(CancellationToken.None), _log,
                                                "Subscribing to wake pushes");
    }

    /// <summary>Nothing for a burner or before wake pushes were answered; the owner subscribes, any
    /// other profile releases.</summary>
    private Task SubscribeToWakeAsync(CancellationToken cancellationToken) =>
        _persona != Persona.Burner && !_isWakeUnanswered
            ? _persona is Persona.Owner ? _wake.SubscribeAsync(cancellationToken) : _wake.ReleaseAsync(cancellationToken)
            : Task.CompletedTask;

    private async Task ForgetWakeAsync()
    {
        // A burner never subscribed.
        if (IsBurner) return;
        // Best effort, bounded: a lost network shouldn't hold back erasing locally.
        using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await Background.AttemptAsync(_wake.ForgetAsync(patience.Token), _log, "Forgetting the wake subscription");
    }
}
