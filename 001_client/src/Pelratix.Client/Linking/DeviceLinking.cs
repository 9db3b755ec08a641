/*
 * Links a second installation to a primary identity through mailbox channels on a relay, and keeps
 * the shared device list. The offering side calls Invite and then AwaitAsync, then CompleteAsync.
 * AwaitAsync takes the other side's message from the phone channel, leaves its own nonce on the
 * computer channel, then polls the answer channel for sealed provisioning. The scanning primary
 * calls Read, then ExchangeAsync, then LinkAsync. It grows and publishes the device list, then
 * leaves the sealed provisioning on the answer channel. In-memory state links these calls, while
 * the link and the device list persist under the "linked-to" and "devices" settings.
 */
namespace Pelratix.Client.Linking;

using Pelratix.Core.Identities;
using Pelratix.Core.Linking;
using Pelratix.Core.Ports;
using Pelratix.Core.Primitives;
using Pelratix.Transport;
using Pelratix.Core.Conversations;
using Pelratix.Core.Messaging;
using Pelratix.Client.Preferences;

internal sealed class DeviceLinking(ISettings settings, TimeProvider clock)
{
    private readonly ISettings _settings = settings;
    private readonly TimeProvider _clock = clock;
    /// <summary>
    /// Set by Invite; cleared when AwaitAsync succeeds or by Forget.
    /// </summary>
    private LinkOffer? _offer;
    /// <summary>
    /// Holds verified provisioning between AwaitAsync and CompleteAsync.
    /// </summary>
    private Provisioning? _provisioning;
    private DeviceList? _provisionedDevices;

    /// <summary>
    /// Raised once a handshake completes, after a device is linked or unlinked, and when CheckAsync
    /// finds this installation still listed.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Raised only by CheckAsync, when the refreshed list no longer includes this installation.
    /// </summary>
    public event Func<Task>? Unlinked;
    public LinkedTo? Link { get; private set; }
    public LinkInvitation? Scanned { get; private set; }
    public LinkHandshake? Handshake { get; private set; }

    public void Restore()
    {
        // Decode yields null for a missing or malformed value, which leaves this installation
        // unlinked.
        Link = LinkedTo.Decode(_settings.Get("linked-to"));
    }

    public Self SelfOf(Identity identity)
    {
        // A linked sibling acts with the primary's address and keys plus its own device id.
        return Link is { } link ? Self.Linked(identity, link.Address, link.Identity, link.Device) : Self.Primary(identity);
    }

    /// <summary>
    /// Reads back the device list last kept on this installation. A list that isn't for
    /// <paramref name="owner"/> counts as no list at all.
    /// </summary>
    public DeviceList KeptFor(Address owner)
    {
        DeviceList? kept = DeviceList.FromBase64(this._settings.Get("devices"));
        return kept is not null && kept.Owner == owner ? kept : DeviceList.None(owner);
    }

    public void Keep(DeviceList devices)
    {
        // Written in the Base64 form that KeptFor reads back.
        this._settings.Set("devices", Convert.ToBase64String(devices.Encode()));
    }

    public LinkInvitation Invite(RelayEndpoint relay, PublicKeys keys, string name)
    {
        // A new offer replaces any earlier one, and a handshake from the old offer is dropped.
        this._offer = LinkOffer.Create(relay.Address.ToString(), keys, name);
        this.Handshake = null;
        return this._offer.Invitation;
    }

    public async Task<bool> AwaitAsync(RelayEndpoint relay, Identity identity, CancellationToken cancellationToken)
    {
        // The offer is read once, so the loop keeps using it even if Invite or Forget replaces the
        // field meanwhile.
        LinkOffer? offer = this._offer;
        if (offer is null)
        {
            return false;
        }

        try
        {
            LinkHandshake handshake = await RevealAsync(relay, offer, cancellationToken);
            this.Handshake = handshake;
            this.Changed?.Invoke();
            while (true)
            {
                // An empty mailbox, a timed-out call, or a reply that fails to open or verify all
                // yield null, and polling simply goes on.
                byte[]? reply = await TakeAsync(relay, offer.Invitation.AnswerChannel, cancellationToken);
                Provisioning? provisioning = reply is null ? null : await Provisioning.OpenAsync(reply, handshake, identity);
                var linked = provisioning is null ? null : await provisioning.VerifyAsync(identity.PublicKeys, this._clock.GetUtcNow());
                if (linked is { } verified)
                {
                    this._provisioning = provisioning;
                    this._provisionedDevices = verified.Item4;
                    // The link is only in memory here; CompleteAsync persists it.
                    this.Link = new LinkedTo(verified.Item1, verified.Item2, verified.Item3);
                    this._offer = null;
                    this.Handshake = null;
                    return true;
                }

                // The delay is measured on the injected clock.
                await Task.Delay(Poll, this._clock, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<bool> ExchangeAsync(RelayEndpoint relay, CancellationToken cancellationToken)
    {
        this.Handshake = null;
        LinkInvitation? invitation = this.Scanned;
        if (invitation is null)
        {
            return false;
        }

        // A fresh nonce is drawn for each exchange.
        byte[] nonce = LinkInvitation.DrawNonce();
        try
        {
            if (!await LinkMailbox.LeaveAsync(relay, invitation.PhoneChannel, nonce, cancellationToken))
            {
                return false;
            }

            byte[] message = await this.AwaitMessageAsync(relay, invitation.ComputerChannel, cancellationToken);
            // If Read replaced the scanned invitation while this waited, the finished handshake is
            // discarded.
            this.Handshake = this.Scanned != invitation ? null : invitation.Complete(message, nonce);
            this.Changed?.Invoke();
            return this.Handshake is not null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task<LinkHandshake> RevealAsync(
        RelayEndpoint relay,
        LinkOffer offer,
        CancellationToken cancellationToken
        )
    {
        // Once a handshake exists it is kept, so later rounds only retry leaving the nonce.
        LinkHandshake? handshake = null;
        byte[]? message = null;
        while (true)
        {
            if (handshake is null)
            {
                message = await TakeAsync(relay, offer.Invitation.PhoneChannel, cancellationToken);
                if (message is not null)
                {
                    handshake = offer.Complete(message);
                }
            }

            // Returns only after the nonce has been left on the computer channel.
            if (handshake is not null && await LinkMailbox.LeaveAsync(relay, offer.Invitation.ComputerChannel, offer.Nonce, cancellationToken))
            {
                return handshake;
            }

            await Task.Delay(Poll, this._clock, cancellationToken);
        }
    }

    private async Task<byte[]> AwaitMessageAsync(RelayEndpoint relay, string channel, CancellationToken cancellationToken)
    {
        while (true)
        {
            byte[]? message = await TakeAsync(relay, channel, cancellationToken);
            if (message is not null)
            {
                return message;
            }

            await Task.Delay(Poll, this._clock, cancellationToken);
        }
    }

    private static async Task<byte[]?> TakeAsync(RelayEndpoint relay, string channel, CancellationToken cancellationToken)
    {
        try
        {
            // A cancellation that wasn't requested by the caller becomes null, so pollers treat it
            // like an empty mailbox.
            return await LinkMailbox.TakeAsync(relay, channel, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null; // Just a call that ran out of time.
        }
    }

    public async Task CompleteAsync(IArchive archive, CancellationToken cancellationToken)
    {
        LinkedTo? linked = this.Link;
        Provisioning? provisioning = this._provisioning;
        // Does nothing unless AwaitAsync succeeded; clearing provisioning at the end makes a
        // second call a no-op.
        if (linked is null || provisioning is null)
        {
            return;
        }

        this._settings.Set("linked-to", linked.Encode());
        this.Keep(this._provisionedDevices!); // Set whenever _provisioning is — the two are filled and cleared together below.
        foreach (ProvisionedContact contact in provisioning.Contacts)
        {
            // Contacts that fail to open are skipped, and groups that can't be converted are
            // filtered out by OfType.
            Contact? opened = await contact.ToContactAsync();
            if (opened is not null)
            {
                await archive.SaveAsync(opened, cancellationToken);
            }
        }

        foreach (Group group in provisioning.Groups.Select(group => group.ToGroup()).OfType<Group>())
        {
            await archive.SaveGroupAsync(group, cancellationToken);
        }

        this._provisioning = null;
        this._provisionedDevices = null;
    }

    public LinkInvitation? Read(string scanned, RelayEndpoint? relay)
    {
        this.Handshake = null;
        // An invitation is accepted only when the relay is known and the invitation's relay has
        // the same address; anything else leaves Scanned null.
        this.Scanned = LinkInvitation.TryRead(scanned, out LinkInvitation? invitation) && relay is not null && RelayEndpoint.FromTyped(invitation!.Relay)?.Address == relay.Address
            ? invitation
            : null;
        return this.Scanned;
    }

    public async Task<bool> LinkAsync(
        LinkInvitation invitation,
        Identity identity,
        RelayEndpoint relay,
        Correspondence correspondence,
        IArchive archive,
        CancellationToken cancellationToken
        )
    {
        // This installation must not itself be linked, and fewer than two siblings may already be
        // linked. The handshake must come from ExchangeAsync for this same invitation.
        if (this.Link is not null || correspondence.Devices.Linked.Count >= 2 || this.Handshake is not { } handshake || handshake.Invitation != invitation)
        {
            return false;
        }

        DateTimeOffset now = this._clock.GetUtcNow();
        var device = new Device(DeviceId.Draw(), invitation.Keys, invitation.Name, now);
        DeviceList grown = await correspondence.Devices.WithAsync(identity, device, now);
        // The grown list is published before anything is kept or sent; if publishing fails,
        // neither happens.
        if (!await correspondence.PublishDevicesAsync(grown, cancellationToken))
        {
            return false;
        }

        this.Keep(grown);

        // Every dialogue's contact or group travels to the sibling.
        IReadOnlyList<Dialogue> dialogues = await archive.DialoguesAsync(cancellationToken);
        var provisioning = Provisioning.Of(
            identity.Address,
            identity.PublicKeys,
            device.Id,
            grown,
            dialogues.Select(dialogue => dialogue.Contact).OfType<Contact>(),
            dialogues.Select(dialogue => dialogue.Group).OfType<Group>()
        );
        // Sealed with the handshake that the offering side opens it with in AwaitAsync.
        byte[] message = await provisioning.SealAsync(handshake);
        var delivered = await LinkMailbox.LeaveAsync(relay, invitation.AnswerChannel, message, cancellationToken);
        // The scan and handshake are cleared even if delivery fails, though the grown list is
        // already published by then.
        this.Scanned = null;
        this.Handshake = null;
        this.Changed?.Invoke();
        return delivered;
    }

    /// <summary>
    /// Drops one sibling from the device list. Only a primary can do this.
    /// </summary>
    public async Task<bool> UnlinkAsync(DeviceId device, Identity identity, Correspondence correspondence, CancellationToken cancellationToken)
    {
        // A linked sibling can't change the list.
        if (this.Link is not null)
        {
            return false;
        }

        DeviceList shrunk = await correspondence.Devices.WithoutAsync(identity, device, this._clock.GetUtcNow());
        if (!await correspondence.PublishDevicesAsync(shrunk, cancellationToken))
        {
            return false;
        }

        // Kept locally only after publishing succeeded.
        this.Keep(shrunk);
        this.Changed?.Invoke();
        return true;
    }

    public async Task CheckAsync(Correspondence correspondence, Func<Correspondence> current, CancellationToken cancellationToken)
    {
        bool isListed = await correspondence.RefreshDevicesAsync(cancellationToken);
        await correspondence.RenewDevicesAsync(cancellationToken);
        // If the correspondence was replaced while refreshing, the stale result isn't kept or
        // reported.
        if (current() != correspondence)
        {
            return;
        }

        this.Keep(correspondence.Devices);
        if (isListed)
        {
            this.Changed?.Invoke();
            return;
        }

        await Pelratix.Core.Primitives.AsyncEvents.RaiseAsync(this.Unlinked);
    }

    public void Forget()
    {
        // Only in-memory state is cleared; saved settings stay as they are.
        this.Link = null;
        this._offer = null;
        this.Scanned = null;
        this.Handshake = null;
        this._provisioning = null;
    }

    /// <summary>
    /// Wait between polls of a mailbox channel.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);
}
