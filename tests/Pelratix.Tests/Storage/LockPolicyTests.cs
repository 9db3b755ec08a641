/*
 * Checks LockPolicy's unlock waits using a settable clock, in-memory settings and a seal keyed
 * with 32 random bytes. Failures below LockPolicy.FreeFailures impose no wait. The next failure
 * imposes one that ends once the clock passes it, and a failure after that waits longer.
 */
using System.Security.Cryptography;
using Pelratix.Client.Locking;
using Pelratix.Client.Preferences;

namespace Pelratix.Tests.Storage;

public class LockPolicyTests
{
    [Fact]
    public void Unlocking_waits_once_the_free_failures_are_spent_and_longer_after_each_one()
    {
        var clock = new Clock();
        var seal = new SettingSeal(() => true);
        seal.Use(RandomNumberGenerator.GetBytes(32));
        var policy = new LockPolicy(new Settings(), clock, seal);
        // As the session does once a vault opens: a sealed count of nothing, since a missing one reads as tampered.
        policy.ForgetFailures();

        for (int i = 0; i < LockPolicy.FreeFailures - 1; i++) policy.CountFailure();
        Assert.Null(policy.Wait);

        policy.CountFailure();
        // First wait is 30 seconds; after it lapses, one more failure doubles it to a minute.
        Assert.Equal(TimeSpan.FromSeconds(30), policy.Wait);

        clock.Now += TimeSpan.FromSeconds(30);
        Assert.Null(policy.Wait);

        policy.CountFailure();
        Assert.Equal(TimeSpan.FromMinutes(1), policy.Wait);
    }

    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A fixed instant 55 years past the Unix epoch, moved only by the test.
        /// </summary>
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch.AddYears(55);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class Settings : ISettings
    {
        private readonly Dictionary<string, string> _values = [];

        public string? Get(string key) => _values.GetValueOrDefault(key);

        public void Set(string key, string? value)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
        }

        public void Clear() => _values.Clear();
    }
}
