namespace Pelratix.Client.Preferences;

/// <summary>
/// Device-local options, read on every use and written when they change — device-local where they
/// decide whether to reveal a conversation's presence to the relay, how long its messages and
/// conversation last, and each conversation's read receipts: none crosses to the other side.
/// </summary>
/// <remarks>Session-safe before <see cref="Session.UnlockAsync"/> returns — what it yields is ready to read.</remarks>
public interface ISettings
{
    string? Get(string key);
    void Set(string key, string? value);

    /// <summary>Forget every stored choice at once — the last step of wiping the app's own data.</summary>
    void Clear();
}

/// <summary>Where the settings live — the device's own settings, not the account's durable directory.</summary>
internal static class SettingKeys
{
    /// <summary>
    /// These strings are the names stored values are saved under, so renaming one leaves values
    /// saved under the old string unread.
    /// </summary>
    public const string Relay = "relay";
    /// <summary>
    /// This is separate from FailedUnlocks. The two strings differ, so neither key ever reads or
    /// overwrites the other's value.
    /// </summary>
    public const string Failures = "unlock-failures";
    public const string FailedUnlocks = "failed-unlocks";
    public const string EraseAfterFailures = "erase-after-failures";
    public const string RelayOnlyCalls = "relay-only-calls";
    public const string WakeSignals = "wake-signals";
    public const string LastFailedUnlock = "last-failed-unlock";
    public const string LockAfter = "lock-after";
    public const string DuressCode = "duress-code";
    public const string DefaultLifetime = "default-lifetime";
    public const string ShowsTyping = "shows-typing";
    public const string FiltersObjectionable = "filters-objectionable";
    public const string LinkedTo = "linked-to";
    public const string Devices = "devices";
    /// <summary>
    /// The stored name is "lock-hides-address" and not the constant's name, so changing the
    /// constant alone leaves the entry where it is.
    /// </summary>
    public const string HidesAddress = "lock-hides-address";
    public const string TemporaryAddress = "temporary-address";
    public const string TemporarySince = "temporary-since";
    public const string TemporaryUntil = "temporary-until";
}
