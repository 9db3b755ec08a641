/*
 * Tests account protections through the session: locking after an absence, erasing after failed
 * unlocks, the duress code, the guest profile and a temporary account. Each test opens a fresh
 * account with HostedSession's passcode and moves its MovableClock forward rather than waiting, so
 * time-based rules are checked at once.
 */
using Pelratix.Client.Sessions;
using Pelratix.Storage;

namespace Pelratix.Tests.Client;

/// <summary>What protects an account, through the session as Settings and the lock screen drive it.</summary>
public class ProtectionTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private const string Passcode = HostedSession.Passcode;
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Away_for_the_chosen_time_locks_and_a_shorter_absence_does_not()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        // One minute away is the threshold; the 30-second absence stays below it and the next
        // absence reaches it.
        session.LockAfter = TimeSpan.FromMinutes(1);

        await session.LeaveAsync();
        device.Clock.Ahead += TimeSpan.FromSeconds(30);
        await session.ReturnAsync();
        Assert.Equal(Stage.Open, session.Stage);

        await session.LeaveAsync();
        // Moving the clock by exactly LockAfter, plus the little real time that passes, gives an
        // absence of at least LockAfter, which locks.
        device.Clock.Ahead += session.LockAfter;
        await session.ReturnAsync();
        Assert.Equal(Stage.Locked, session.Stage);
    }

    [Fact]
    public async Task Ten_failures_erase_while_that_is_on_and_only_the_passcode_turns_it_off()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        session.ErasesAfterFailures = true;
        // Turning erasing off needs the passcode; a wrong one returns false, and a right one turns
        // it off.
        Assert.False(await session.StopErasingAsync("wrong", None));
        Assert.True(await session.StopErasingAsync(Passcode, None));
        Assert.False(session.ErasesAfterFailures);

        session.ErasesAfterFailures = true;
        await session.LockAsync();
        // Runs FailuresBeforeErase minus one wrong attempts; with ten that is nine, and the tenth
        // below erases. Each wait is skipped by moving the clock by Wait, so the back-off never
        // answers Waiting instead.
        for (var failure = 1; failure < Session.FailuresBeforeErase; failure++)
        {
            Assert.Equal(Unlocking.WrongPasscode, await session.UnlockAsync("wrong", None));
            device.Clock.Ahead += session.Wait ?? TimeSpan.Zero;
        }

        Assert.Equal(Unlocking.Erased, await session.UnlockAsync("wrong", None));
        Assert.Equal(Stage.Welcome, session.Stage);
        Assert.True(session.WasErased);
        // Erasing removes the vault file as well as returning to the welcome.
        Assert.False(Vault.Exists(device.Paths.Vault));
    }

    [Fact]
    public async Task The_duress_code_differs_from_the_passcode_and_only_the_passcode_removes_it()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;

        // A duress code equal to the passcode is refused, and the duress code cannot remove
        // itself.
        Assert.False(await session.SetDuressCodeAsync(Passcode, None));
        Assert.True(await session.SetDuressCodeAsync("duress code", None));
        Assert.False(await session.RemoveDuressCodeAsync("duress code", None));
        Assert.True(await session.RemoveDuressCodeAsync(Passcode, None));

        Assert.False(session.HasDuressCode);
        await session.LockAsync();
        // Once removed, the former duress code is just a wrong passcode.
        Assert.Equal(Unlocking.WrongPasscode, await session.UnlockAsync("duress code", None));
    }

    [Fact]
    public async Task The_guest_passcode_opens_the_guest_profile_until_it_is_changed_or_removed()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        var owner = session.Address;
        Assert.False(await session.SetGuestProfileAsync("wrong", "guest one", None));
        // Setting and changing the guest passcode both need the owner's passcode; a wrong one
        // returns false.
        Assert.True(await session.SetGuestProfileAsync(Passcode, "guest one", None));
        Assert.True(await session.ChangeGuestPasscodeAsync(Passcode, "guest two", None));

        await session.LockAsync();
        // Once locked, no address is exposed.
        Assert.Null(session.Address);
        Assert.Equal(Unlocking.WrongPasscode, await session.UnlockAsync("guest one", None));
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync("guest two", None));
        Assert.NotEqual(owner, session.Address);
        // Inside the guest profile HasGuestProfile reads false, and the guest address differs from
        // the owner's.
        Assert.False(session.HasGuestProfile);

        await session.LockAsync();
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(Passcode, None));
        Assert.Equal(owner, session.Address);
        Assert.True(await session.RemoveGuestProfileAsync(Passcode, None));
        await session.LockAsync();
        // After the guest profile is removed, its passcode no longer opens anything.
        Assert.Equal(Unlocking.WrongPasscode, await session.UnlockAsync("guest two", None));
    }

    [Fact]
    public async Task A_temporary_account_for_a_while_waits_behind_the_passcode_and_ending_it_brings_the_account_back()
    {
        await using var device = await HostedSession.CreateAsync(relay.Endpoint);
        var session = device.Session;
        var owner = session.Address;
        // Prepares the temporary account with a one-hour span, so its address is known before it
        // starts.
        Assert.True(await session.ReadyTemporaryAsync(TimeSpan.FromHours(1)));
        var temporary = session.TemporaryAddress;

        Assert.True(await session.StartTemporaryAsync(None));
        Assert.Equal(temporary, session.Address);
        await session.LockAsync();
        // Locking while the temporary account is active leaves it waiting with an expiry, and the
        // passcode reopens it rather than the owner's account.
        Assert.NotNull(session.WaitingTemporaryExpiresAt);
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(Passcode, None));
        Assert.Equal(temporary, session.Address);

        await session.EndTemporaryAsync();
        Assert.Equal(Stage.Locked, session.Stage);
        Assert.True(session.WasTemporaryEnded);
        Assert.Equal(Unlocking.Opened, await session.UnlockAsync(Passcode, None));
        Assert.Equal(owner, session.Address);
        // Ending the temporary account locks, and the next unlock returns the owner's account; its
        // vault file is gone.
        Assert.False(File.Exists(device.Paths.TemporaryVault));
    }
}
