namespace Pelratix.Client.Locking;

using System.Globalization;
using Preferences;
using Storage;

/// <summary>
/// The rules for locking the app and unlocking it again — how long it waits away, how
/// many tries a passcode gets, what a wrong full-strength passcode costs, and the
/// duress code.
///
/// These numbers are user preferences; the duress code itself is a secret — only its
/// sealed form is kept, so it cannot be read off the disk.
/// </summary>
internal sealed class LockPolicy
{
    private readonly ISettings _settings;
    private readonly TimeProvider _clock;

    /// <summary>Every choice offered for the grace period, from none at all to an hour.</summary>
    public static readonly IReadOnlyList<TimeSpan> LockChoices =
    [
        TimeSpan.Zero,
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromHours(1)
    ];

    /// <summary>How long the app waits away before it locks, out of the box.</summary>
    public static readonly TimeSpan DefaultLockAfter = TimeSpan.FromMinutes(1);

    /// <summary>Wrong tries with the full strength of the sets run before anything is erased.</summary>
    public const int FailuresBeforeErase = 10;

    /// <summary>Wrong tries with full strength that cost nothing — enough for a slip.</summary>
    public const int FreeFailures = 5;

    /// <summary>
    /// Waiting after each wrong try past the free ones: half a minute, a minute, five,
    /// then fifteen.
    /// </summary>
    private static readonly TimeSpan[] Waits =
    [
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15)
    ];

    /// <summary>
    /// The count recorded when the stored tries are not to be trusted — past the free
    /// ones and at the longest wait, so tampering with them never buys more guessing.
    /// </summary>
    public static readonly int TamperedFailures = FreeFailures + Waits.Length - 1;

    private SettingSeal _seal;

    public LockPolicy(ISettings settings, TimeProvider clock, SettingSeal seal)
    {
        _settings = settings;
        _clock = clock;
        _seal = seal;
    }

    /// <summary>The longest grace period offered.</summary>
    private static TimeSpan LongestLock => LockChoices.Max();

    /// <summary>
    /// Whether wrong full-strength passcodes erase everything once
    /// <see cref="FailuresBeforeErase"/> of them have been counted.
    /// </summary>
    public bool ErasesAfterFailures
    {
        // Erasing is off unless it has been turned on; a missing setting reads as false.
        get => _settings.Flag("erase-after-failures", false);
        set => _settings.SetFlag("erase-after-failures", value);
    }

    /// <summary>How many wrong tries are left before the erasing one, or <see langword="null"/> when that is off.</summary>
    public int? AttemptsBeforeErase =>
        ErasesAfterFailures ? FailuresBeforeErase - Recorded.Count : null;

    /// <summary>
    /// Whether erasing is on and every chance it gives has been used up, as counted by a
    /// record that can be trusted.
    /// </summary>
    public bool HasRunOutOfAttempts =>
        ErasesAfterFailures && Recorded is { IsIntact: true, Count: >= FailuresBeforeErase };

    /// <summary>
    /// How long the full-strength sets must wait before they are worth building again —
    /// <see langword="null"/> when a guess can be made right away. Counted from the
    /// last wrong try, and never longer than the wait that try earned.
    /// </summary>
    public TimeSpan? Wait
    {
        get
        {
            // Read once, because each read opens the seal and decodes it, so the count and the
            // instant below come from the same record.
            Failures failures = Recorded;

            // The count recorded is not the one the user left, so the true length of
            // the wait is not known — and an attacker cannot buy a shorter one with it.
            if (!failures.IsIntact)
            {
                // This is the last wait in the table, fifteen minutes. A broken record never gets
                // a shorter wait than the longest one a try can earn.
                return Waits[^1];
            }

            // Nothing is waited for while the free tries last, or when no instant was recorded.
            if (failures.Count < FreeFailures || failures.Last is not { } last)
            {
                return null;
            }

            DateTimeOffset now = _clock.GetUtcNow();
            // With five tries counted the wait is 30 seconds, with six a minute, with seven five
            // minutes, and with eight or more fifteen. The index never runs past the table, and
            // TamperedFailures (5 + 4 - 1 = 8) lands on its last entry.
            TimeSpan soFar = Waits[Math.Min(failures.Count - FreeFailures, Waits.Length - 1)];
            // A latest try recorded in the future counts as now, so the full wait runs from now.
            // Example: a one-minute wait whose try was 20 seconds ago leaves 40 seconds.
            TimeSpan left = (last > now ? now : last) + soFar - now;
            return left <= TimeSpan.Zero ? null : (left > soFar ? soFar : left);
        }
    }

    /// <summary>
    /// How long the app waits away before it asks for its passcode again.
    /// <see cref="TimeSpan.Zero"/> locks the moment it is left; the default is a minute.
    /// </summary>
    public TimeSpan LockAfter
    {
        // A stored value longer than any offered is held to the longest one offered.
        get => _settings.Span("lock-after") is { } away
            ? away < LongestLock ? away : LongestLock
            : DefaultLockAfter;
        // Stored as given. The getter holds anything over an hour to an hour, so two hours reads
        // back as one.
        set => _settings.SetSpan("lock-after", value);
    }

    /// <summary>Whether the app locks the moment it is left.</summary>
    public bool LocksAtOnce => LockAfter == TimeSpan.Zero;

    /// <summary>Whether a duress passcode is set.</summary>
    public bool HasDuressCode => _settings.Get("duress-code") is not null;

    /// <summary>
    /// Whether being left at <paramref name="leftAt"/> warrants asking for the
    /// passcode again — when the time since then, or the time <paramref name="away"/>
    /// the device reports, reaches the grace period.
    /// </summary>
    /// <remarks>
    /// If <paramref name="leftAt"/> is in the future, the clock has been put back, and
    /// the app locks.
    /// </remarks>
    public bool IsLockDue(DateTimeOffset leftAt, TimeSpan away)
    {
        TimeSpan idle = _clock.GetUtcNow() - leftAt;
        // Reaching the grace period on either measure locks the app, so moving the wall clock
        // alone cannot keep it open. With a one-minute grace, an app left 30 seconds ago by the
        // clock but away two minutes by the device locks.
        return idle < TimeSpan.Zero || idle >= LockAfter || away >= LockAfter;
    }

    /// <summary>
    /// Whether <paramref name="passcode"/> is the duress code, read against the key the
    /// device holds — <see langword="false"/> when no duress code is set.
    /// </summary>
    public Task<bool> IsDuressCodeAsync(string passcode, CancellationToken cancellationToken)
        => IsDuressCodeAsync(passcode, null, cancellationToken);

    /// <summary>
    /// As <see cref="IsDuressCodeAsync(string, CancellationToken)"/>, but against a
    /// passcode already stretched ahead of the check; a <see langword="null"/> stretch
    /// leaves the stretching to the check.
    /// </summary>
    public async Task<bool> IsDuressCodeAsync(
        string passcode, StretchedPasscode? stretched, CancellationToken cancellationToken)
    {
        string? stored = _settings.Get("duress-code");
        // MatchesAsync is reached only when a duress code is stored.
        return stored is not null
            && await DuressCode.MatchesAsync(stored, passcode, _seal.DuressKey, stretched, cancellationToken);
    }

    /// <summary>
    /// Sets the duress code, sealed with the device's key. Only the sealed
    /// form is kept — the code itself is never written anywhere. Returns
    /// <see langword="false"/> when there is no key, so there is nothing the
    /// code could be sealed with.
    /// </summary>
    public Task<bool> SetDuressCodeAsync(string code, CancellationToken cancellationToken)
        => SetDuressCodeAsync(code, KeyStretch.Fresh(), cancellationToken);

    /// <summary>As <see cref="SetDuressCodeAsync(string, CancellationToken)"/>, with the steps its sealing takes.</summary>
    public async Task<bool> SetDuressCodeAsync(
        string code, KeyStretch stretch, CancellationToken cancellationToken)
    {
        byte[]? key = _seal.DuressKey;
        // Without a key nothing is written, and any duress code already stored stays as it was.
        if (key is null)
        {
            return false;
        }

        _settings.Set("duress-code", await DuressCode.SealAsync(code, key, stretch, cancellationToken));
        return true;
    }

    /// <summary>Removes the duress code.</summary>
    public void RemoveDuressCode() => _settings.Set("duress-code", null);

    /// <summary>Counts a wrong full-strength passcode, recording now as the instant of the latest one.</summary>
    public void CountFailure()
    {
        int count = Recorded.Count;
        // The count is held at int.MaxValue so it never wraps round to a negative one.
        Record(count == int.MaxValue ? count : count + 1, _clock.GetUtcNow());
    }

    /// <summary>
    /// Gives back one counted wrong try, so a check that could not finish does not cost
    /// it — keeping the instant of the latest one as it was.
    /// </summary>
    public void TakeBackFailure()
    {
        Failures failures = Recorded;
        // A record that cannot be trusted is left alone, because stepping it down would write a
        // sealed count below TamperedFailures that reads as intact. The count never goes below
        // zero, as Decode rejects negative counts.
        if (failures.IsIntact && failures.Count > 0)
        {
            Record(failures.Count - 1, failures.Last);
        }
    }

    /// <summary>Starts the count of tries again once a full-strength passcode has opened the library.</summary>
    public void ForgetFailures() => Record(0, null);

    /// <summary>
    /// Once the stored count cannot be trusted, records it afresh at
    /// <see cref="TamperedFailures"/>, with now as the instant of the latest try.
    /// </summary>
    public void RepairTampered()
    {
        if (!Recorded.IsIntact)
        {
            // The rewritten record is sealed and intact at eight, so Wait then asks for fifteen
            // minutes counted from now.
            Record(TamperedFailures, _clock.GetUtcNow());
        }
    }

    /// <summary>
    /// Wrong full-strength tries and the instant of the latest one, stored sealed with
    /// the device, so a change is noticed.
    /// </summary>
    private Failures Recorded
    {
        get
        {
            SealedValue sealed_ = _seal.Open("unlock-failures", _settings.Get("unlock-failures"));

            // A broken seal means the record cannot be trusted.
            if (!sealed_.IsIntact)
            {
                return Failures.Tampered;
            }

            string? value = sealed_.Value;
            // An intact null value means nothing has been sealed under this name yet.
            if (value is null)
            {
                // No sealed record yet: read the counts an older build stored.
                return new Failures(_settings.Count("failed-unlocks"), _settings.Moment("last-failed-unlock"));
            }

            Failures? decoded = Failures.Decode(value);

            // A record nothing could have written is treated as tampering.
            return decoded ?? Failures.Tampered;
        }
    }

    /// <summary>Stores the count, sealed with the device.</summary>
    private void Record(int count, DateTimeOffset? last)
    {
        // The sealed record is written before the older counts are cleared. Once a sealed value is
        // there, Recorded no longer reads those counts.
        _settings.Set("unlock-failures", _seal.Seal("unlock-failures", new Failures(count, last).Encode()));

        // The counts of older builds are cleared, so they are never read back in place of this one.
        _settings.Set("failed-unlocks", null);
        _settings.Set("last-failed-unlock", null);
    }

    /// <summary>
    /// Wrong full-strength tries, the instant of the latest one, and whether the record
    /// they were read from can be trusted.
    /// </summary>
    private readonly record struct Failures(int Count, DateTimeOffset? Last, bool IsIntact = true)
    {
        /// <summary>
        /// The record taken when the stored one cannot be trusted — at
        /// <see cref="TamperedFailures"/>, with no instant.
        /// </summary>
        public static Failures Tampered => new(TamperedFailures, null, false);

        /// <summary>The count and the instant, or nothing when what is read was not one this writes.</summary>
        public static Failures? Decode(string value)
        {
            string[] halves = value.Split(':');
            // The record must hold exactly one colon: the count, then the instant in Unix
            // milliseconds. When there is no instant nothing follows the colon, as in "7:".
            if (halves is not [string rest, string held]
                || !int.TryParse(rest, CultureInfo.InvariantCulture, out int number)
                || number < 0)
            {
                return null;
            }

            // Milliseconds outside what DateTimeOffset can hold are rejected here, since
            // FromUnixTimeMilliseconds would throw on them.
            return held.Length == 0
                ? new Failures(number, null)
                : !long.TryParse(held, CultureInfo.InvariantCulture, out long count)
                    || count < DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
                    || count > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                    ? null
                    : new Failures(number, DateTimeOffset.FromUnixTimeMilliseconds(count));
        }

        /// <summary>
        /// Invariant culture keeps the digits in the form Decode parses. A null instant leaves the
        /// part after the colon empty.
        /// </summary>
        public string Encode() => string.Create(
            CultureInfo.InvariantCulture, $"{Count}:{Last?.ToUnixTimeMilliseconds()}");
    }
}
