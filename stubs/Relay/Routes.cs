// Stand-in for the Pelratix relay server: the HTTPS routes RelayConnection, RingAnswers and LinkMailbox call.
using System.Security.Cryptography;
using System.Text.Json;
using Pelratix.Core.Identities;
using Pelratix.Core.Primitives;
using Pelratix.Protocol;

namespace Pelratix.Relay;

public static class Routes
{
    public static void MapRelay(this WebApplication app)
    {
        app.MapGet(RelayContract.Status, (IConfiguration configuration) =>
        {
            var releases = configuration.GetSection("Releases").GetChildren()
                .ToDictionary(platform => platform.Key, platform => new AppRelease(platform["Recommended"] ?? "", platform["Minimum"] ?? "", platform["Store"]));
            return new RelayStatus(configuration["Name"] ?? "Pelratix relay (stand-in)", RelayContract.Version, releases.Count > 0 ? releases : null);
        });

        app.MapPost(RelayContract.Challenge, (HttpContext context, RelayState state, TimeProvider clock) =>
        {
            var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(Challenge.NonceLength));
            var issued = new ChallengeIssued(context.Request.Host.Host, nonce, clock.GetUtcNow() + RelayState.NonceLifetime);
            state.Nonces[nonce] = (issued.Relay, issued.ExpiresAt);
            return issued;
        });

        app.MapPost(RelayContract.Proof, LoginAsync);

        app.MapPost(RelayContract.ForgetToken, (DeviceRegistration registration, RelayState state) =>
        {
            foreach (var (routing, known) in state.Registrations)
                if (known.Token == registration.Token)
                    state.Registrations.TryRemove(routing, out _);
            return Results.Ok();
        });

        app.MapGet(RelayContract.WebPushKey, () => Results.NotFound());

        app.MapPost(RelayContract.RingAnswered, (RingAnswer answer, RelayState state) =>
        {
            state.Rings[answer.Ring] = true;
            return Results.Ok();
        });

        app.MapPost($"{RelayContract.Link}/{{channel}}", (string channel, LinkMessage message, RelayState state) =>
        {
            state.Links.GetOrAdd(channel, _ => new()).Enqueue(message);
            return Results.Ok();
        });

        app.MapGet($"{RelayContract.Link}/{{channel}}", (string channel, RelayState state) =>
            state.Links.TryGetValue(channel, out var queue) && queue.TryDequeue(out var message)
                ? Results.Ok(message)
                : Results.NoContent());

        var signedIn = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            Bearer.Routing(context.HttpContext) is null ? Results.Unauthorized() : await next(context));

        signedIn.MapGet($"{RelayContract.Keys}/{{symbols}}", (string symbols, RelayState state) =>
            Address.TryParse(symbols, out var address) && state.Accounts.TryGetValue(address, out var account)
                ? Results.Ok(account.Bundle())
                : Results.NotFound());

        signedIn.MapPut(RelayContract.Prekey, (PrekeyBundle prekey, HttpContext context, RelayState state) =>
        {
            if (!DeviceAddress.TryParse(Bearer.Routing(context)!, out var caller) || !state.Accounts.TryGetValue(caller.Address, out var account))
                return Results.NotFound();
            if (caller.Device.IsPrimary)
                account.Prekey = prekey;
            else
                account.DevicePrekeys[caller.Device.ToString()] = prekey;
            return Results.Ok();
        });

        signedIn.MapPut(RelayContract.DeviceList, async (DevicesPublished published, HttpContext context, RelayState state) =>
        {
            if (!DeviceAddress.TryParse(Bearer.Routing(context)!, out var caller) || !state.Accounts.TryGetValue(caller.Address, out var account))
                return Results.NotFound();
            if (DeviceList.FromBase64(published.List) is not { } list || list.Owner != caller.Address || !await list.IsSignedByAsync(account.Keys))
                return Results.BadRequest();
            account.Devices = published.List;
            return Results.Ok();
        });

        signedIn.MapPost(RelayContract.Reports, (ReportSubmitted report, HttpContext context, RelayState state) =>
        {
            state.Reports.Enqueue((Bearer.Routing(context)!, report));
            return Results.Ok();
        });

        signedIn.MapPost(RelayContract.Devices, (DeviceRegistration registration, HttpContext context, RelayState state) =>
        {
            state.Registrations[Bearer.Routing(context)!] = registration;
            return Results.Ok();
        });

        signedIn.MapDelete(RelayContract.Devices, (HttpContext context, RelayState state) =>
        {
            state.Registrations.TryRemove(Bearer.Routing(context)!, out _);
            return Results.Ok();
        });

        // The same path takes a ring (a recipient and a session) and a question about one (a session alone).
        signedIn.MapPost(RelayContract.Ring, (JsonElement body, RelayState state) =>
        {
            if (body.Deserialize<RingHint>(JsonSerializerOptions.Web) is { Recipient: not null } hint)
            {
                state.Rings.TryAdd(hint.Session, false);
                return Results.Ok();
            }
            var query = body.Deserialize<RingQuery>(JsonSerializerOptions.Web);
            return Results.Ok(new RingState(query?.Session is { } session && state.Rings.TryGetValue(session, out var answered) && answered));
        });

        signedIn.MapPost(RelayContract.RingEnded, (RingQuery query, RelayState state) =>
        {
            state.Rings.TryRemove(query.Session, out _);
            return Results.Ok();
        });

        signedIn.MapGet(RelayContract.Ice, () => new IceServers([]));
    }

    /// <summary>
    /// Checks a login proof with Core's own code: the nonce is one this relay issued, unexpired and
    /// unused; a primary's keys must make its address; a linked device's keys must be listed for it in
    /// the device list its identity published.
    /// </summary>
    private static async Task<IResult> LoginAsync(ProofSubmitted submitted, RelayState state, TimeProvider clock)
    {
        var now = clock.GetUtcNow();
        if (!state.Nonces.TryRemove(submitted.Nonce, out var issued) || issued.ExpiresAt <= now
            || !Address.TryParse(submitted.Address, out var address)
            || Encoded.FromBase64(submitted.SigningKey) is not { } signing
            || Encoded.FromBase64(submitted.AgreementKey) is not { } agreement
            || !PublicKeys.TryRead(signing, agreement, out var keys)
            || Encoded.FromBase64(submitted.Nonce) is not { } nonce
            || Encoded.FromBase64(submitted.Signature) is not { } signature)
            return Results.Unauthorized();

        var device = DeviceId.Primary;
        if (submitted.Device is not null && (!DeviceId.TryParse(submitted.Device, out device) || device.IsPrimary))
            return Results.Unauthorized();

        var challenge = new Challenge(issued.Relay, nonce);
        var proof = new Proof(address, keys, nonce, signature) { Device = device };
        var answers = device.IsPrimary
            ? await proof.AnswersAsync(challenge)
            : state.Accounts.TryGetValue(address, out var account)
              && DeviceList.FromBase64(account.Devices) is { } devices
              && devices.IsCurrentAt(now)
              && await proof.AnswersAsync(challenge, devices);
        if (!answers)
            return Results.Unauthorized();

        if (device.IsPrimary)
            state.Accounts.TryAdd(address, new Account(keys));
        return Results.Ok(Bearer.Issue(state, new DeviceAddress(address, device).Routing, now));
    }
}
