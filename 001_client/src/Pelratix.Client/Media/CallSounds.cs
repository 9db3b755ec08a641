using Pelratix.Client.Sessions;
using Pelratix.Core;
using Pelratix.Core.Calls;
using Pelratix.Core.Telephony;
using Sound = Pelratix.Client.Media.Sound;

namespace Pelratix.Client.Media;

/// <summary>
/// The sounds of a call: a ringtone while a call rings for answer, a ringback while a
/// call rings out, the two-note chord when a call connects, the falling tone when a
/// call ends, and a system notice when a call rings while the app is away.
/// </summary>
public sealed class CallSounds : IDisposable
{
    public CallSounds(
        Session session,
        CallMedia media,
        GroupMedia groupMedia,
        ISounds sounds,
        IHaptics haptics,
        ISystemNotices notices,
        IWording wording)
    {
        _session = session;
        _callMedia = media;
        _groupMedia = groupMedia;
        _sounds = sounds;
        _haptics = haptics;
        _notices = notices;
        _wording = wording;
    }

    /// <summary>Starts playing the sounds that follow the two calls.</summary>
    public void Listen()
    {
        // A second call returns here, so the handlers are never subscribed twice.
        if (_isListening) return;
        _isListening = true;

        // Seeded before the first Follow, so a call already connected when listening starts is not
        // chimed as if it had just connected.
        _call = Heard.Of(_session.Telephone?.Current);
        _meeting = Heard.Of(_session.Conference?.Current);

        _session.Changed += OnSessionChanged;
        _session.Left += Follow;
        _session.Returned += Follow;
        _callMedia.Changed += Follow;
        _groupMedia.Changed += Follow;
        // Binds the telephone and conference the session holds now and plays what they already
        // call for.
        OnSessionChanged();
    }

    /// <summary>Stops listening and hushes what plays.</summary>
    public void Dispose()
    {
        _session.Changed -= OnSessionChanged;
        _session.Left -= Follow;
        _session.Returned -= Follow;
        _callMedia.Changed -= Follow;
        _groupMedia.Changed -= Follow;
        Bind(null, null);

        // Only what this instance started is hushed, so disposing never silences a sound or notice
        // it did not ask for.
        if (_ringing is not null) _sounds.Hush();
        if (_isNoticed) _notices.Hush();
    }

    /// <summary>
    /// What rings for a call, or nothing: the ringtone while this end is called and
    /// the call rings for an answer, the ringback while it dials out. Nothing rings
    /// while the app is out of sight or an answer is being given; a ringing group
    /// call takes the ringtone.
    /// </summary>
    internal static Sound? RingOf(
        Call? call,
        GroupCall? meeting,
        bool isInFront,
        bool isAccepting)
    {
        if (!isInFront || isAccepting) return null;

        // The incoming ringtone is checked before the ringback, so a call or group call ringing
        // for answer wins over one dialling out.
        if (call?.IsOutgoing is false && call.State is CallState.Ringing) return Sound.Ringtone;
        if (meeting?.State is GroupCallState.Ringing) return Sound.Ringtone;
        if (call?.IsOutgoing is true && call.State is CallState.Dialing or CallState.Alerting) return Sound.Ringback;

        return null;
    }

    /// <summary>
    /// What a call chimes between one state and the next: the two-note chord when it
    /// connects, the falling tone when the same call ends, and nothing at any other
    /// change - a different call than before is never taken for the earlier one.
    /// </summary>
    internal static Sound? MomentOf(Heard? before, Heard? now)
    {
        // A call that vanishes between reports never chimes the falling tone; only an over state
        // seen for the same id does.
        if (now is not { } current) return null;

        // With no earlier state, before?.Id is null and never equals an id, so a first sighting
        // counts as a different call.
        bool isSame = before?.Id == current.Id;

        // A different call seen already connected still chimes: before a call A, now a connected
        // call B plays the chord.
        if (current.IsConnected && !(isSame && before!.Value.IsConnected)) return Sound.Connected;
        // isSame implies before is not null; a call first seen already over stays silent.
        if (current.IsOver && isSame && !before!.Value.IsOver) return Sound.Ended;

        return null;
    }

    /// <summary>
    /// A call's observable state.
    /// </summary>
    internal readonly record struct Heard(Guid Id, bool IsConnected, bool IsOver)
    {
        /// <summary>
        /// A one-to-one call counts as connected only while its state is Active, so if it leaves
        /// Active and comes back it chimes again; a group call stays connected once ConnectedAt is
        /// set.
        /// </summary>
        public static Heard? Of(Call? call) => call is null
            ? null
            : new Heard(call.Id, call.State is CallState.Active, call.IsOver);

        public static Heard? Of(GroupCall? call) => call is null
            ? null
            : new Heard(call.Id, call.ConnectedAt is not null, call.IsOver);
    }

    private void OnSessionChanged()
    {
        // Bound before Follow so the new telephone and conference report to this instance from now
        // on.
        Bind(_session.Telephone, _session.Conference);
        Follow();
    }

    private void Bind(Telephone? telephone, Conference? conference)
    {
        // Compared by reference so the same telephone keeps exactly one subscription rather than
        // being dropped and added again.
        if (!ReferenceEquals(telephone, _telephone))
        {
            if (_telephone is not null) _telephone.Changed -= OnCallAsync;
            _telephone = telephone;
            if (_telephone is not null) _telephone.Changed += OnCallAsync;
        }

        // This return skips only the conference; the telephone above is already rebound.
        if (ReferenceEquals(conference, _conference)) return;

        if (_conference is not null) _conference.Changed -= OnMeetingAsync;
        _conference = conference;
        if (_conference is not null) _conference.Changed += OnMeetingAsync;
    }

    private Task OnCallAsync(Call call)
    {
        // Follow reads the session's current call rather than the reported one, so every report
        // leads to the same reading.
        Follow();
        return Task.CompletedTask;
    }

    private Task OnMeetingAsync(GroupCall call)
    {
        Follow();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Plays what the two calls call for: the ringtone or the ringback, swapped or
    /// hushed as they change, the system's notice while the app is away and the
    /// ringtone is called for, and the two-note chord and the falling tone at the moments a
    /// call connects and a call ends.
    /// </summary>
    private void Follow()
    {
        using var _ = _following.EnterScope();

        var call = _session.Telephone?.Current;
        var meeting = _session.Conference?.Current;
        var isInFront = _session.IsInSight;
        // What the calls call for, in sight or not: only the ringing needs the app in front.
        var calledFor = RingOf(call, meeting, isInFront: true, _callMedia.IsAccepting || _groupMedia.IsAccepting);

        // Out of sight the ringing is hushed while calledFor stays known for the notice.
        Ring(isInFront ? calledFor : null);

        // Only the ringtone prompts a notice: a ringback never does, and an answer under way makes
        // calledFor null.
        Notice(_session.IsAway && calledFor == Sound.Ringtone);

        // The one-to-one call and the group call keep separate histories, so each chimes its own
        // moments.
        _call = Chime(_call, Heard.Of(call), isInFront);
        _meeting = Chime(_meeting, Heard.Of(meeting), isInFront);
    }

    /// <summary>
    /// Rings the wanted sound, or hushes the ringing when none is wanted, once per
    /// change.
    /// </summary>
    private void Ring(Sound? wanted)
    {
        // Equal nullable values, null included, return here, so Hush is not asked again for every
        // silent report.
        if (wanted == _ringing) return;
        _ringing = wanted;

        if (wanted is { } sound) _sounds.Ring(sound);
        else _sounds.Hush();
    }

    /// <summary>
    /// Starts the system's notice once it is wanted and hushes it once it is not,
    /// asking only when the wish changes.
    /// </summary>
    private void Notice(bool isWanted)
    {
        if (isWanted == _isNoticed) return;
        _isNoticed = isWanted;

        if (isWanted) _notices.Ring(_wording.WakeNotice);
        else _notices.Hush();
    }

    /// <summary>
    /// Plays the moment a call became something else, when the app is in front - the
    /// two-note chord when it connects, the falling tone when it ends - and answers
    /// the state it became anyway, so a moment passed while out of sight is never
    /// played later.
    /// </summary>
    private Heard? Chime(Heard? before, Heard? now, bool isInFront)
    {
        if (isInFront)
        {
            if (MomentOf(before, now) is { } moment)
            {
                _sounds.Play(moment);
                // The haptic only ever comes with a chime.
                _haptics.Play(Haptic.Light);
            }
        }

        return now;
    }

    private readonly Session _session;
    private readonly CallMedia _callMedia;
    private readonly GroupMedia _groupMedia;
    private readonly ISounds _sounds;
    private readonly IHaptics _haptics;
    private readonly ISystemNotices _notices;
    private readonly IWording _wording;

    /// <summary>
    /// Held while the sounds follow the calls, so reports follow one at a time.
    /// </summary>
    private readonly Lock _following = new();
    private Telephone? _telephone;
    private Conference? _conference;

    /// <summary>
    /// What this end rings for, kept so a change is played once rather than re-played
    /// for every report that does not change it.
    /// </summary>
    private Sound? _ringing;

    /// <summary>
    /// Whether the system's notice that a call is calling while the app is away is
    /// asked for, kept so the notice is asked once rather than again for every report.
    /// </summary>
    private bool _isNoticed;

    /// <summary>
    /// The calls as the last report left them, so a moment in one - connecting, then
    /// ending - is played once rather than for every report that follows it.
    /// </summary>
    private Heard? _call;
    private Heard? _meeting;

    private bool _isListening;
}
