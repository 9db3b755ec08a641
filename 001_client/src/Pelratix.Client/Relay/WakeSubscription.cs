using Pelratix.Client.Preferences;
using Pelratix.Protocol;

namespace Pelratix.Client.Relay;

/// <summary>
/// Whether this device may be woken for waiting letters, and handing the relay
/// what it needs to wake it.
/// </summary>
internal sealed class WakeSubscription(
    IWakeSubscription host, ISettings settings, RelayLink link, IWording wording)
{
    /// <summary>
    /// Whether the device is to be woken, kept with the rest of the settings,
    /// allowed unless the holder says otherwise.
    /// </summary>
    public bool IsAllowed
    {
        get => settings.Flag("wake-signals", fallback: true);
        set => settings.SetFlag("wake-signals", value);
    }

    /// <summary>
    /// Sets whether the device is to be woken, asking first when allowing it.
    /// </summary>
    public async Task AllowAsync(bool isAllowed, CancellationToken cancellationToken)
    {
        // Turning it off never asks the host; turning it on stores true only if the host agrees.
        IsAllowed = isAllowed && await host.AskAsync(cancellationToken);
    }

    /// <summary>
    /// Subscribes this device to be woken, and hands the relay each
    /// registration with what its notice says.
    /// </summary>
    public async Task SubscribeAsync(CancellationToken cancellationToken)
    {
        // Without permission the relay is never asked for its key and nothing is subscribed.
        if (!IsAllowed)
        {
            return;
        }

        var key = await link.WebPushKeyAsync(cancellationToken);

        // What the notice shows, worded for the holder.
        var notice = wording.WakeNotice;
        var devices = await host.SubscribeAsync(key, notice, cancellationToken);
        foreach (var device in devices)
        {
            // Each registration keeps its other values but carries the notice's title, body and
            // call in place of its own.
            await link.RegisterDeviceAsync(device with
            {
                Title = notice.Title, Body = notice.Body, Call = notice.Call,
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Has the relay forget each registration of this device's subscription.
    /// </summary>
    public async Task ReleaseAsync(CancellationToken cancellationToken)
    {
        // When waking is not allowed, the relay is not contacted.
        if (!IsAllowed)
        {
            return;
        }

        var key = await link.WebPushKeyAsync(cancellationToken);
        var tokens = await host.SubscribeAsync(key, wording.WakeNotice, cancellationToken);
        foreach (var token in tokens)
        {
            await link.ForgetTokenAsync(token, cancellationToken);
        }
    }

    /// <summary>
    /// Removes this device's subscription, and has the relay forget how to wake
    /// the device.
    /// </summary>
    public async Task ForgetAsync(CancellationToken cancellationToken)
    {
        // Runs whether or not waking is allowed; if unsubscribing throws, the relay is not told to
        // forget.
        await host.UnsubscribeAsync(cancellationToken);
        await link.ForgetDeviceAsync(cancellationToken);
    }
}
