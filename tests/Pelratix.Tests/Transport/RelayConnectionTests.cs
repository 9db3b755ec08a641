/*
 * Runs clients against the in-process relay that RelayFixture shares across the class. A letter
 * between two signed-in correspondences must arrive, open and report delivery back to the sender,
 * and a letter to an offline account must arrive once it reconnects. A linked device's proof from
 * the wrong key must be refused. A payload of several chunks must arrive whole with one progress
 * report per chunk. Every connection a test opens is collected and disposed after the test.
 */
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.Core.Ports;
using Pelratix.Storage;
using Pelratix.Transport;

namespace Pelratix.Tests.Transport;

public class RelayConnectionTests(RelayFixture relay) : IClassFixture<RelayFixture>, IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each successful ConnectAsync adds its connection here, and DisposeAsync disposes them in the
    /// order they were opened.
    /// </summary>
    private readonly List<IAsyncDisposable> _open = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var open in _open) await open.DisposeAsync();
    }

    private async Task<RelayConnection> ConnectAsync(Self self)
    {
        // Fails the test with the relay's failure reason when sign-in does not succeed; the
        // connection is non-null only on success.
        var (outcome, connection) = await RelayConnection.ConnectAsync(relay.Endpoint, self, None);
        Assert.True(outcome.IsSuccess, $"Sign-in failed: {outcome.Failure}");
        _open.Add(connection!);
        return connection!;
    }

    /// <summary>An identity signed in with its correspondence over a memory archive, its prekey published.</summary>
    private async Task<(Correspondence Correspondence, RelayConnection Connection)> SignInAsync(Identity identity, IArchive archive)
    {
        var connection = await ConnectAsync(Self.Primary(identity));
        var correspondence = new Correspondence(identity, archive, connection, TimeProvider.System);
        // Publishing the prekey is what lets another account seal a first letter to this one, so
        // sign-in asserts it succeeded.
        Assert.True(await correspondence.PublishPrekeyAsync(None));
        return (correspondence, connection);
    }

    private static TaskCompletionSource<Message> First(Correspondence correspondence, Func<Message, bool> which)
    {
        // Continuations run asynchronously so the awaiting test does not resume inline inside the
        // Changed handler; TrySetResult ignores every match after the first.
        var seen = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        correspondence.Changed += message =>
        {
            if (which(message)) seen.TrySetResult(message);
            return Task.CompletedTask;
        };
        return seen;
    }

    [Fact]
    public async Task A_letter_arrives_opens_and_comes_back_delivered()
    {
        using var alice = await Identity.CreateAsync();
        using var bob = await Identity.CreateAsync();
        var (fromAlice, _) = await SignInAsync(alice, new MemoryArchive());
        var (toBob, _) = await SignInAsync(bob, new MemoryArchive());
        // Both waits are subscribed before anything is sent, so neither event can fire unseen.
        var arrived = First(toBob, message => message.Direction == Direction.Incoming);
        var delivered = First(fromAlice, message => message.Delivery == Delivery.Delivered);

        Assert.Equal(ContactSearchOutcome.Found, (await fromAlice.AddAsync(bob.Address, None)).Outcome);
        var sent = await fromAlice.SendAsync(bob.Address, new Note("hello") { WrittenAt = DateTimeOffset.UtcNow }, None);

        var received = await RelayFixture.Within(arrived.Task);
        Assert.Equal(alice.Address, received.Peer);
        Assert.Equal("hello", Assert.IsType<Note>(received.Letter).Body);
        // Delivery is reported on the same message that SendAsync returned, matched by Id.
        Assert.Equal(sent!.Id, (await RelayFixture.Within(delivered.Task)).Id);
    }

    [Fact]
    public async Task A_letter_to_someone_offline_arrives_when_they_connect()
    {
        using var alice = await Identity.CreateAsync();
        using var carol = await Identity.CreateAsync();
        var carolsArchive = new MemoryArchive();
        var (carolBefore, carolConnection) = await SignInAsync(carol, carolsArchive);
        // Carol publishes her prekey, then her correspondence and connection close, so Alice's
        // letter waits at the relay.
        carolBefore.Dispose();
        await carolConnection.DisposeAsync();

        var (fromAlice, _) = await SignInAsync(alice, new MemoryArchive());
        Assert.Equal(ContactSearchOutcome.Found, (await fromAlice.AddAsync(carol.Address, None)).Outcome);
        Assert.NotNull(await fromAlice.SendAsync(carol.Address, new Note("while away") { WrittenAt = DateTimeOffset.UtcNow }, None));

        // Carol reconnects with the same archive she used before going offline.
        var toCarol = new Correspondence(carol, carolsArchive, await ConnectAsync(Self.Primary(carol)), TimeProvider.System);
        var arrived = First(toCarol, message => message.Direction == Direction.Incoming);
        Assert.Equal("while away", Assert.IsType<Note>((await RelayFixture.Within(arrived.Task)).Letter).Body);
    }

    [Fact]
    public async Task A_proof_signed_with_the_wrong_key_is_refused()
    {
        using var alice = await Identity.CreateAsync();
        using var laptop = await Identity.CreateAsync();
        using var stranger = await Identity.CreateAsync();
        var device = new Device(DeviceId.Draw(), laptop.PublicKeys, "laptop", DateTimeOffset.UtcNow);
        var connection = await ConnectAsync(Self.Primary(alice));
        // Alice publishes a device list, signed by her, that names the laptop's keys under a fresh
        // device id.
        Assert.True(await connection.PublishAsync(await DeviceList.None(alice.Address).WithAsync(alice, device, DateTimeOffset.UtcNow), None));

        await ConnectAsync(Self.Linked(laptop, alice.Address, alice.PublicKeys, device.Id));
        // The stranger claims the laptop's device id under Alice's address, but its keys are not
        // the ones the list names.
        var (refused, none) = await RelayConnection.ConnectAsync(
            relay.Endpoint, Self.Linked(stranger, alice.Address, alice.PublicKeys, device.Id), None);

        Assert.Equal(RelayFailure.Refused, refused.Failure);
        Assert.Null(none);
    }

    [Fact]
    public async Task A_large_payload_sent_with_progress_arrives_whole()
    {
        using var alice = await Identity.CreateAsync();
        using var bob = await Identity.CreateAsync();
        var sender = await ConnectAsync(Self.Primary(alice));
        var receiver = await ConnectAsync(Self.Primary(bob));
        var arrived = new TaskCompletionSource<Arrival>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.Arrived += arrival => { arrived.TrySetResult(arrival); return Task.CompletedTask; };
        // Five whole chunks plus 1000 bytes need six chunks, so six progress reports are expected,
        // the last being 1.
        var payload = new byte[5 * RelayConnection.ChunkSize + 1000];
        Random.Shared.NextBytes(payload);
        var progress = new Progress();

        Assert.True(await sender.SendAsync(DeviceAddress.PrimaryOf(bob.Address), Guid.NewGuid(), payload, progress, None));

        var arrival = await RelayFixture.Within(arrived.Task);
        Assert.Equal(DeviceAddress.PrimaryOf(alice.Address), arrival.Sender);
        Assert.Equal(payload, arrival.Envelope);
        Assert.Equal(6, progress.Reports.Count);
        Assert.Equal(1d, progress.Reports[^1]);
    }

    /// <summary>Records each report as it is made, unlike <see cref="Progress{T}"/>, which posts them.</summary>
    private sealed class Progress : IProgress<double>
    {
        public List<double> Reports { get; } = [];
        public void Report(double value) => Reports.Add(value);
    }
}
