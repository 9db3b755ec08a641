/*
 * Runs calls end to end between sessions hosted against the relay fixture, with the browser's
 * media engine replaced by in-memory fakes so the signalling can be watched from both sides. Each
 * test creates its sessions and introduces them, or waits for their prekeys. It then wraps each
 * session in CallMedia or GroupMedia over a fake engine, acts, and polls with
 * RelayFixture.UntilAsync until every end reaches the expected state. FakeCall and FakeMesh send
 * their candidates and connection reports through Later, 50 ms after the call that triggers them,
 * so these reports arrive on background tasks. ManualClock replaces real time in the timeout test,
 * so the ring timeout fires only when the test advances it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pelratix.Client.Media;
using Pelratix.Client.Sessions;
using Pelratix.Core.Calls;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Telephony;
using Pelratix.Protocol;
using Pelratix.UI.Calls;

namespace Pelratix.Tests.Client;

/// <summary>
/// Calls between accounts on the relay stand-in: the signalling through the telephone, the conference and
/// the call media, with the browser's media engine faked.
/// </summary>
public class CallTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// A shorthand for the archive and telephone calls that take a token; these tests never cancel
    /// anything.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_voice_call_rings_is_answered_connects_gains_video_and_ends_on_both_sides()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        // Introduces bob and alice to each other before any call is placed between them.
        await relay.AcquaintAsync(bob, alice);
        Session a = alice.Session, b = bob.Session;
        // A page that has gone still listens, and its engine never answers again: it must hold nothing up.
        await using var gone = MediaOf(b, new FakeCall("gone") { IsGone = true });
        // Each engine is named, so the candidate it sends reads as its name plus "-candidate", and
        // the test can tell whose candidate reached which side.
        FakeCall aliceEngine = new("alice"), bobEngine = new("bob");
        await using var aliceMedia = MediaOf(a, aliceEngine);
        await using var bobMedia = MediaOf(b, bobEngine);

        // Ringing on the callee and Alerting on the caller are the two states that together show
        // the call is ringing.
        await aliceMedia.DialAsync(b.Address!.Value, hasVideo: false);
        await RelayFixture.UntilAsync(() => b.Telephone!.Current is { State: CallState.Ringing } && a.Telephone!.Current is { State: CallState.Alerting },
            "it rings at bob, and alice hears it ring");
        // With alice's call alerting, in front and not being accepted, the sound chosen for her is
        // the ringback tone.
        Assert.Equal(Sound.Ringback, CallSounds.RingOf(a.Telephone!.Current, null, isInFront: true, isAccepting: false));
        await bobMedia.AcceptAsync(withVideo: false);
        await RelayFixture.UntilAsync(() => a.Telephone.Current is { State: CallState.Active } && b.Telephone!.Current is { State: CallState.Active },
            "both connected");
        // Each fake engine sends one candidate, after its offer or its answer, so finding the
        // other side's name in Heard shows that candidates crossed in both directions.
        await RelayFixture.UntilAsync(() => aliceEngine.Heard.Contains("bob-candidate") && bobEngine.Heard.Contains("alice-candidate"), "candidates crossed");

        // Muting reaches the engine's MuteAsync, which records the flag the assertion reads.
        await aliceMedia.ToggleMuteAsync();
        Assert.True(aliceEngine.IsMuted);
        // FakeCall's AddsVideo is true and its AddCameraAsync succeeds, so video added in the
        // middle of the call should reach bob as HasVideo.
        await aliceMedia.AddVideoAsync();
        await RelayFixture.UntilAsync(() => b.Telephone!.Current is { HasVideo: true }, "bob sees the video added");

        // The ten-second bound makes the test fail instead of stalling if hanging up waits on a
        // close that never finishes, like the gone engine's.
        await bobMedia.HangUpAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await RelayFixture.UntilAsync(() => a.Telephone.Current is { Ending: CallEnding.Hangup } && aliceEngine.IsClosed, "alice's end hung up and closed");
        // SingleOrDefault throws on a second record, so each archive must hold exactly one call,
        // ended by hangup and marked with video because video was added during the call.
        foreach (Session end in new[] { a, b })
            await RelayFixture.UntilAsync(async () => (await end.Archive!.CallsAsync(10, None)).SingleOrDefault()?.Letter is CallRecord { Ending: CallEnding.Hangup, HasVideo: true },
                "the call is in the log of each end");
        // The still page's media must no longer report itself open, even though its engine's
        // CloseAsync never completes.
        Assert.False(gone.IsOpen);
    }

    [Fact]
    public async Task A_call_is_declined_a_busy_line_refuses_and_a_waiting_call_is_declined_then_taken()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await using var carol = await HostedSession.CreateAsync(relay.Endpoint);
        await using var dave = await HostedSession.CreateAsync(relay.Endpoint);
        // Bob is introduced to each of the three callers, but the callers are not introduced to
        // one another.
        foreach (var other in new[] { alice, carol, dave })
            await relay.AcquaintAsync(bob, other);
        Session a = alice.Session, b = bob.Session, c = carol.Session, d = dave.Session;
        Address callee = b.Address!.Value;
        FakeCall bobEngine = new("bob"), carolEngine = new("carol");
        await using var aliceMedia = MediaOf(a, new FakeCall("alice"));
        await using var bobMedia = MediaOf(b, bobEngine);
        await using var carolMedia = MediaOf(c, carolEngine);
        await using var daveMedia = MediaOf(d, new FakeCall("dave"));

        await aliceMedia.DialAsync(callee, false);
        await RelayFixture.UntilAsync(() => b.Telephone!.Current is { State: CallState.Ringing }, "it rings at bob");
        await bobMedia.DeclineAsync();
        await RelayFixture.UntilAsync(() => a.Telephone!.Current is { Ending: CallEnding.Declined }, "alice hears it declined");
        Call declined = b.Telephone!.Current!;
        // The declined call is expected to be kept in the list and not offered for a retry through
        // the relay when it was not relayed.
        Assert.True(CallText.IsKept(declined) && !CallText.CanRetryThroughRelay(declined, wasRelayed: false));

        await aliceMedia.DialAsync(callee, false);
        // Requiring a different call id keeps the old declined call from satisfying this wait.
        await RelayFixture.UntilAsync(() => b.Telephone.Current is { State: CallState.Ringing, IsOver: false } call && call.Id != declined.Id, "it rings again");
        await bobMedia.AcceptAsync(false);
        await RelayFixture.UntilAsync(() => b.Telephone.Current is { State: CallState.Active }, "bob talks with alice");
        // While bob is active with alice, carol's call becomes the waiting call; dave, a further
        // caller, is then expected to get Busy.
        await carolMedia.DialAsync(callee, false);
        await RelayFixture.UntilAsync(() => b.Telephone.Waiting is not null, "carol's call waits");
        await daveMedia.DialAsync(callee, false);
        await RelayFixture.UntilAsync(() => d.Telephone!.Current is { Ending: CallEnding.Busy }, "dave finds the line busy");

        // Declining the waiting call ends carol's attempt as Declined and must leave alice's call
        // active.
        await bobMedia.DeclineWaitingAsync();
        await RelayFixture.UntilAsync(() => c.Telephone!.Current is { Ending: CallEnding.Declined } && b.Telephone.Waiting is null, "carol's waiting call declined");
        Assert.Equal(CallState.Active, b.Telephone.Current!.State);

        await carolMedia.DialAsync(callee, false);
        // Waiting for carol's engine to have sent its candidate makes sure that candidate left
        // while her call was still waiting.
        await RelayFixture.UntilAsync(() => b.Telephone.Waiting is not null && carolEngine.HasSentCandidate, "carol's call waits again");
        await Task.Delay(500); // her candidate reaches bob while the call still waits
        // Taking the waiting call is expected to end alice's call with a hangup and make carol the
        // peer, and the candidate she sent while waiting must have reached bob's engine.
        await bobMedia.TakeWaitingAsync();
        await RelayFixture.UntilAsync(() => a.Telephone!.Current is { Ending: CallEnding.Hangup }
            && b.Telephone.Current is { State: CallState.Active } call && call.Peer == c.Address, "alice's call ends and carol's goes on");
        Assert.Contains("carol-candidate", bobEngine.Heard);
    }

    [Fact]
    public async Task A_call_nobody_answers_times_out_unanswered_and_is_missed_at_the_callee()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await relay.AcquaintAsync(bob, alice);
        Session b = bob.Session;
        // The ManualClock lets the test push alice's own telephone past the ring timeout without
        // waiting in real time.
        ManualClock clock = new();
        using Telephone phone = new(alice.Session.Correspondence!, alice.Session.Archive!, clock);

        // Alice places the call through a Telephone she builds herself and then sends the offer;
        // OfferAsync must report success before the ring is awaited.
        Call placed = (await phone.PlaceAsync(b.Address!.Value, hasVideo: false, None))!;
        Assert.True(await phone.OfferAsync(placed.Id, "offer", None));
        await RelayFixture.UntilAsync(() => b.Telephone!.Current is { State: CallState.Ringing } && phone.Current is { State: CallState.Alerting }, "it rings");
        // ManualClock fires a timer once Due <= now, so a timer created at ring start T with
        // dueTime Call.RingTimeout has Due = T + RingTimeout and fires on this Advance, when now
        // becomes exactly that.
        clock.Advance(Call.RingTimeout);

        await RelayFixture.UntilAsync(() => phone.Current is { Ending: CallEnding.Unanswered } && b.Telephone!.Current is { Ending: CallEnding.Missed },
            "unanswered here, missed there");
        Assert.True(CallText.IsKept(b.Telephone!.Current!));
        // The missed call must be logged at bob as the only call, still unseen.
        await RelayFixture.UntilAsync(async () => (await b.Archive!.CallsAsync(10, None)).SingleOrDefault() is { IsSeen: false, Letter: CallRecord { Ending: CallEnding.Missed } },
            "the missed call is logged unseen");
    }

    [Fact]
    public async Task A_group_call_of_three_rings_joins_every_pair_and_is_left_one_by_one()
    {
        await using var alice = await HostedSession.CreateAsync(relay.Endpoint);
        await using var bob = await HostedSession.CreateAsync(relay.Endpoint);
        await using var carol = await HostedSession.CreateAsync(relay.Endpoint);
        Session a = alice.Session, b = bob.Session, c = carol.Session;
        // These three are not introduced to one another; the test waits until the fixture holds
        // prekeys for bob and carol before alice creates the group.
        await RelayFixture.UntilAsync(() => relay.HasPrekey(b.Address!.Value) && relay.HasPrekey(c.Address!.Value), "all signed in");
        Group trio = (await a.Correspondence!.Groups.CreateAsync("Trio", [b.Address!.Value, c.Address!.Value], None))!;
        foreach (Session member in new[] { b, c })
            await RelayFixture.UntilAsync(async () => await member.Archive!.GroupAsync(trio.Id, None) is not null, "each member has the group");
        // There is one FakeMesh per session, keyed by that session so each end's links can be
        // checked later.
        var engines = new[] { a, b, c }.ToDictionary(session => session, _ => new FakeMesh());
        var media = engines.ToDictionary(pair => pair.Key, pair => new GroupMedia(pair.Value, pair.Key, ScreenOf(), new NoCallAudio(), NullLogger<GroupMedia>.Instance));

        await media[a].DialAsync(trio.Id, hasVideo: true);
        Assert.Null(CallSounds.MomentOf(null, CallSounds.Heard.Of(a.Conference!.Current))); // nobody is on the line yet
        await RelayFixture.UntilAsync(() => b.Conference!.Current is { State: GroupCallState.Ringing } && c.Conference!.Current is { State: GroupCallState.Ringing },
            "it rings at bob and carol");
        await media[b].AcceptAsync(withCamera: true);
        await media[c].AcceptAsync(withCamera: false);
        // Each end must show two connected links, one for each other member, and a conference with
        // a connection time.
        foreach (Session end in new[] { a, b, c })
            await RelayFixture.UntilAsync(() => engines[end].Connected.Count == 2 && end.Conference!.Current is { ConnectedAt: not null },
                "every end is connected to the two others");
        await media[b].ToggleMuteAsync();
        Assert.True(engines[b].IsMuted);

        // After bob hangs up, alice and carol should each see only the other joined, and alice's
        // mesh should have unlinked bob, whom it names by his address symbols.
        await media[b].HangUpAsync();
        await RelayFixture.UntilAsync(() => a.Conference!.Current!.Joined.SequenceEqual([c.Address!.Value]) && c.Conference!.Current!.Joined.SequenceEqual([a.Address!.Value])
            && !engines[a].Linked.Contains(b.Address!.Value.Symbols), "bob has left the two others");
        // When alice leaves as well, carol is left alone and her conference is expected to end by
        // hangup.
        await media[a].HangUpAsync();
        await RelayFixture.UntilAsync(() => c.Conference!.Current is { IsOver: true, Ending: CallEnding.Hangup }, "carol, left alone, ends too");
        // Every member's group messages must hold a call record with video, because alice dialled
        // with video.
        foreach (Session end in new[] { a, b, c })
            Assert.Contains(await end.Archive!.GroupMessagesAsync(trio.Id, 10, None), message => message.Letter is CallRecord { HasVideo: true });
        // These GroupMedia instances live in a dictionary rather than in await using declarations,
        // so they are disposed by hand.
        foreach (var each in media.Values)
            await each.DisposeAsync();
    }

    /// <summary>
    /// Builds CallMedia over the given fake engine, with a system call screen that has no system
    /// calls behind it and with no call audio.
    /// </summary>
    private static CallMedia MediaOf(Session session, FakeCall engine) =>
        new(engine, session, ScreenOf(), new NoCallAudio(), NullLogger<CallMedia>.Instance);

    private static SystemCallScreen ScreenOf() => new(new NoSystemCalls(), TimeProvider.System);

    /// <summary>Runs an engine's report a moment later, as the browser does.</summary>
    private static void Later(Func<Task> report) => _ = Task.Run(async () =>
    {
        // The 50 ms delay makes an engine's reports reach the media code after the call that
        // caused them has returned, not during that call.
        await Task.Delay(50);
        await report();
    });

    /// <summary>A one-to-one engine: its descriptions are words, it connects once both are set, and it sends one candidate.</summary>
    private sealed class FakeCall(string name) : ICallConnection
    {
        public event Func<string, Task>? Candidate;
        public event Func<string, Task>? StateChanged;
        public event Action<double>? LevelChanged;
        public event Action<bool>? PeerVideoChanged;
        public bool AddsVideo => true;
        public List<string> Heard { get; } = [];
        /// <summary>
        /// IsGone makes CloseAsync return a task that never completes.
        /// </summary>
        public bool IsGone { get; init; }
        public bool IsMuted { get; private set; }
        public bool IsClosed { get; private set; }
        public bool HasSentCandidate { get; private set; }

        public Task<bool> OpenAsync(IReadOnlyList<IceServer> servers, bool isRelayOnly, bool hasVideo, CancellationToken cancellationToken)
        {
            // Opening resets both flags, so an engine that is opened again starts fresh.
            IsClosed = HasSentCandidate = false;
            return Task.FromResult(true);
        }

        /// <summary>
        /// On the caller's side, the engine sends its candidate a moment after it produces the
        /// offer; it reports connected only later, in AcceptAsync.
        /// </summary>
        public Task<string> OfferAsync(CancellationToken cancellationToken)
        {
            Later(SendCandidateAsync);
            return Task.FromResult("offer");
        }

        /// <summary>
        /// On the callee's side, a moment after answering, the engine sends its candidate and then
        /// reports connected.
        /// </summary>
        public Task<string> AnswerAsync(string offer, CancellationToken cancellationToken)
        {
            Later(async () =>
            {
                await SendCandidateAsync();
                await StateChanged!("connected");
            });
            return Task.FromResult("answer");
        }

        /// <summary>
        /// The caller reports connected a moment after the answer is set; it sends no second
        /// candidate, because it already sent one after the offer.
        /// </summary>
        public Task AcceptAsync(string answer, CancellationToken cancellationToken)
        {
            Later(() => StateChanged!("connected"));
            return Task.CompletedTask;
        }

        public Task AddCandidateAsync(string candidate, CancellationToken cancellationToken)
        {
            // Candidates can arrive from several background tasks at once, so additions are
            // serialised.
            lock (Heard)
                Heard.Add(candidate);
            return Task.CompletedTask;
        }

        public Task MuteAsync(bool isMuted, CancellationToken cancellationToken)
        {
            IsMuted = isMuted;
            return Task.CompletedTask;
        }

        public Task ShowCameraAsync(bool isOn, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task FlipAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<bool> AddCameraAsync(CancellationToken cancellationToken) => Task.FromResult(true);
        public Task AttachAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task CloseAsync(CancellationToken cancellationToken)
        {
            // IsClosed is set before returning, so a gone engine still shows as closed even though
            // its close never finishes.
            IsClosed = true;
            return IsGone ? new TaskCompletionSource().Task : Task.CompletedTask;
        }

        private async Task SendCandidateAsync()
        {
            await Candidate!(name + "-candidate");
            // This flag is set only after the Candidate handler's task has completed.
            HasSentCandidate = true;
        }
    }

    /// <summary>A group call's engine: one link a participant, connected once both its descriptions are set.</summary>
    private sealed class FakeMesh : IGroupConnection
    {
        public event Func<string, string, Task>? Candidate;
        public event Func<string, string, Task>? StateChanged;
        public event Action<string, double>? LevelChanged;
        public HashSet<string> Linked { get; } = [];
        public HashSet<string> Connected { get; } = [];
        public bool IsMuted { get; private set; }

        public Task<bool> OpenAsync(IReadOnlyList<IceServer> servers, bool isRelayOnly, bool hasVideo, CancellationToken cancellationToken) => Task.FromResult(true);

        /// <summary>
        /// Only the initiating side of a pair produces an offer; the other side returns null and
        /// waits to answer.
        /// </summary>
        public Task<string?> LinkAsync(string participant, bool initiates, CancellationToken cancellationToken)
        {
            lock (Linked)
                Linked.Add(participant);
            return Task.FromResult(initiates ? "offer" : null);
        }

        /// <summary>
        /// Answering connects the link after Later's delay, as accepting an answer does; LinkAsync
        /// on its own never connects.
        /// </summary>
        public Task<string?> AnswerAsync(string participant, string offer, CancellationToken cancellationToken)
        {
            lock (Linked)
                Linked.Add(participant);
            Connect(participant);
            return Task.FromResult<string?>("answer");
        }

        public Task AcceptAsync(string participant, string answer, CancellationToken cancellationToken)
        {
            Connect(participant);
            return Task.CompletedTask;
        }

        public Task AddCandidateAsync(string participant, string candidate, CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Unlinking removes the participant from Linked but not from Connected, so Connected keeps
        /// every participant that ever connected.
        /// </summary>
        public Task UnlinkAsync(string participant, CancellationToken cancellationToken)
        {
            lock (Linked)
                Linked.Remove(participant);
            return Task.CompletedTask;
        }

        public Task MuteAsync(bool isMuted, CancellationToken cancellationToken)
        {
            IsMuted = isMuted;
            return Task.CompletedTask;
        }

        public Task ShowCameraAsync(bool isOn, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task AttachAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task CloseAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Both sides of a pair reach this method, one from AnswerAsync and one from AcceptAsync;
        /// each sends a candidate, records the participant and then reports the link connected.
        /// </summary>
        private void Connect(string participant) => Later(async () =>
        {
            await Candidate!(participant, "candidate");
            lock (Connected)
                Connected.Add(participant);
            await StateChanged!(participant, "connected");
        });
    }

    /// <summary>A clock that moves only when told, firing the timers it passes.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// Timers wait here until Advance passes their due time; each timer leaves the list when it
        /// is taken, so it fires at most once.
        /// </summary>
        private readonly List<Timer> _timers = [];
        private DateTimeOffset _now = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => _now;

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            // Period is not used, so a timer is due once, at the current time plus dueTime.
            Timer timer = new(callback, state, _now + dueTime);
            lock (_timers)
                _timers.Add(timer);
            return timer;
        }

        public void Advance(TimeSpan by)
        {
            _now += by;
            Timer[] due;
            lock (_timers)
            {
                // Due timers are taken out under the lock and fired after it is released; a timer
                // that a callback creates is only considered on a later Advance.
                due = [.. _timers.Where(timer => timer.Due <= _now)];
                _timers.RemoveAll(due.Contains);
            }
            // Timers disposed before they came due are dropped without firing, so a cancelled
            // timeout stays silent.
            foreach (Timer timer in due.Where(timer => !timer.IsDisposed))
                timer.Fire();
        }

        private sealed class Timer(TimerCallback callback, object? state, DateTimeOffset due) : ITimer
        {
            public DateTimeOffset Due => due;
            public bool IsDisposed { get; private set; }
            public void Fire() => callback(state);
            public bool Change(TimeSpan dueTime, TimeSpan period) => false;
            /// <summary>
            /// Disposing only marks the timer, and Advance checks that mark before firing.
            /// </summary>
            public void Dispose() => IsDisposed = true;
            public ValueTask DisposeAsync()
            {
                Dispose();
                return ValueTask.CompletedTask;
            }
        }
    }
}
