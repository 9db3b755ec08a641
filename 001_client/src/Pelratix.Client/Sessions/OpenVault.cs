using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Ports;
using Pelratix.Core.Telephony;
using Pelratix.Storage;
using Microsoft.Extensions.Logging;

namespace Pelratix.Client.Sessions;

/// Everything one account brings with it while it is open: its
/// vault, the correspondence built on that vault's archive, and the
/// telephone and conference on top of this correspondence.
///
/// While the account is open this instance owns the account's sweep.
internal sealed class OpenVault : IAsyncDisposable
{
    private readonly Vault? _vault;
    private readonly TimeProvider _clock;
    private Sweeper? _sweeper;

    /// How long nothing may go unswept while an account is
    /// open.
    private static readonly TimeSpan SweepEvery = TimeSpan.FromSeconds(30);

    public OpenVault(Vault? vault, IArchive archive, Self self, DeviceList devices,
        IRelay relay, TimeProvider clock, Action changed, Action called, Action saved,
        Func<Task> unlinked)
    {
        _vault = vault;
        _clock = clock;

        if (vault is not null)
            vault.Archive.Written += saved;

        Archive = archive;

        // The correspondence's devices are the account's device list.
        Correspondence = new Correspondence(self, archive, relay, clock)
        {
            Devices = devices,
        };

        Telephone = new Telephone(Correspondence, archive, clock);
        Telephone.Changed += _ =>
        {
            called();
            return Task.CompletedTask;
        };
        Telephone.WaitingChanged += _ =>
        {
            called();
            return Task.CompletedTask;
        };

        Conference = new Conference(Correspondence, archive, clock);
        Conference.Changed += _ =>
        {
            called();
            return Task.CompletedTask;
        };

        // Nothing on this path awaits the UI.
        Correspondence.Groups.Changed += _ =>
        {
            changed();
            return Task.CompletedTask;
        };

        Correspondence.Unlinked += unlinked;
    }

    /// This account's archive.
    public IArchive Archive { get; }

    /// This account's vault, if it has one.
    public Vault? Vault => _vault;

    /// This account's correspondence.
    public Correspondence Correspondence { get; }

    /// This account's telephone, on this account's correspondence.
    public Telephone Telephone { get; }

    /// This account's group conference.
    public Conference Conference { get; }


    /// Starts this account's sweep.
    public void StartSweeping(Func<Task> sweep, ILogger log) =>
        _sweeper = new Sweeper(_clock, SweepEvery, sweep, log);

    /// Arms the sweep for the account's next expiry moment, if that
    /// falls inside the next window. Nothing is armed when there is
    /// none. An overdue moment is swept at once.
    public async Task SweepAheadAsync(CancellationToken cancellationToken)
    {
        if (await Archive.NextExpiryAsync(cancellationToken) is not { } at)
            return;

        var in_ = at - _clock.GetUtcNow();
        if (in_ < SweepEvery)
            _sweeper?.SweepIn(in_ > TimeSpan.Zero ? in_ : TimeSpan.Zero);
    }

    public void StopSweeping()
    {
        _sweeper?.Dispose();
        _sweeper = null;
    }

    public async ValueTask DisposeAsync()
    {
        StopSweeping();

        // The conference and the telephone go before the
        // correspondence they are built on.
        Conference.Dispose();

        Telephone.Dispose();

        Correspondence.Dispose();

        if (_vault is not null)
            await _vault.DisposeAsync();
    }
}
