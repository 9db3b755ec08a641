/*
 * Exercises the identity and linking primitives without a relay. It covers an identity proving its
 * address against a random challenge and the safety number two identities share. It checks that a
 * signed device list survives encoding and vouches for a linked device, and that both ends of a
 * link derive the same short code. It also checks that a borrowed proof, a list altered after
 * signing, and an invitation completed with foreign nonces are all refused. Each test makes fresh
 * identities and disposes them.
 */
using System.Security.Cryptography;
using Pelratix.Core.Identities;
using Pelratix.Core.Linking;

namespace Pelratix.Tests.Core;

public class IdentityTests
{
    /// <summary>
    /// Rounded down to whole milliseconds by a round trip through Unix milliseconds, so the Device
    /// built with it holds no sub-millisecond part when compared with the one decoded from the
    /// signed list.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// A fresh random nonce of exactly Challenge.NonceLength bytes per call, so each proof answers
    /// a challenge of its own.
    /// </summary>
    private static Challenge NewChallenge() => new("localhost", RandomNumberGenerator.GetBytes(Challenge.NonceLength));

    [Fact]
    public async Task An_identity_proves_its_address_to_a_relay()
    {
        using var identity = await Identity.CreateAsync();
        var challenge = NewChallenge();

        Assert.Equal(Address.Of(identity.PublicKeys), identity.Address);
        Assert.True(await (await Self.Primary(identity).ProveAsync(challenge)).AnswersAsync(challenge));
    }

    [Fact]
    public async Task Two_identities_share_one_safety_number()
    {
        using var alice = await Identity.CreateAsync();
        using var bob = await Identity.CreateAsync();

        var number = SafetyNumber.Between(alice.PublicKeys, bob.PublicKeys);

        // Swapping which key set comes first must not change the number, so each party can compute
        // it alone and compare.
        Assert.Equal(number.ToString(), SafetyNumber.Between(bob.PublicKeys, alice.PublicKeys).ToString());
        Assert.Matches("^[0-9]{60}$", string.Concat(number.Groups));
    }

    [Fact]
    public async Task A_signed_device_list_reads_back_and_vouches_for_its_device()
    {
        using var alice = await Identity.CreateAsync();
        using var laptop = await Identity.CreateAsync();
        var device = new Device(DeviceId.Draw(), laptop.PublicKeys, "Laptop", Now);

        // Signing at version 1, encoding and decoding again checks that the list survives its byte
        // form; Decode can yield null, hence the NotNull check.
        var list = DeviceList.Decode((await DeviceList.SignAsync(alice, 1, [device], Now)).Encode());

        Assert.NotNull(list);
        Assert.Equal(device, Assert.Single(list.Linked));
        Assert.True(await list.IsSignedByAsync(alice.PublicKeys));
        var challenge = NewChallenge();
        // The laptop proves as a linked device under Alice's address and keys, and the proof is
        // checked against the decoded list that names its device id.
        var proof = await Self.Linked(laptop, alice.Address, alice.PublicKeys, device.Id).ProveAsync(challenge);
        Assert.True(await proof.AnswersAsync(challenge, list));
    }

    [Fact]
    public async Task Both_sides_of_a_link_compute_the_same_code()
    {
        using var computer = await Identity.CreateAsync();
        var offer = LinkOffer.Create("localhost", computer.PublicKeys, "Laptop");
        var phoneNonce = LinkInvitation.DrawNonce();

        Assert.True(LinkInvitation.TryRead(offer.Invitation.Encode(), out var invitation));
        var phone = invitation.Complete(offer.Nonce, phoneNonce);

        Assert.NotNull(phone);
        Assert.Equal(offer.Complete(phoneNonce).Code, phone.Code);
        Assert.Matches("^[0-9]{2} [0-9]{2} [0-9]{2}$", phone.Code);
    }

    [Fact]
    public async Task What_another_key_signed_or_a_changed_statement_is_refused()
    {
        using var alice = await Identity.CreateAsync();
        using var mallory = await Identity.CreateAsync();
        var challenge = NewChallenge();

        // Mallory's genuine proof is relabelled through a with-expression to claim Alice's address
        // and keys, so its signature no longer fits the keys it names.
        var borrowed = await Self.Primary(mallory).ProveAsync(challenge) with { Address = alice.Address, Keys = alice.PublicKeys };
        Assert.False(await borrowed.AnswersAsync(challenge));

        var list = await DeviceList.SignAsync(alice, 1, [new Device(DeviceId.Draw(), mallory.PublicKeys, "Mallory", Now)], Now);
        Assert.False(await (list with { Version = 2 }).IsSignedByAsync(alice.PublicKeys));

        var offer = LinkOffer.Create("localhost", alice.PublicKeys, "Laptop");
        // Nonces other than the offer's own must yield no completion rather than a wrong code.
        Assert.Null(offer.Invitation.Complete(LinkInvitation.DrawNonce(), LinkInvitation.DrawNonce()));
    }
}
