using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using Pelratix.Core.Primitives;
using Pelratix.Protocol;

namespace Pelratix.Transport;

/// <summary>
/// The relay's <c>/link</c> mailbox, through which two devices being linked pass their messages
/// before either is signed in as the other: each message is left under a channel and taken from it
/// once. One HTTP client is kept per relay endpoint.
/// </summary>
public static class LinkMailbox
{
    static readonly ConcurrentDictionary<RelayEndpoint, HttpClient> Clients = new();

    /// <summary>
    /// Leaves <paramref name="message"/> under <paramref name="channel"/>; true when the relay took it.
    /// An unreachable relay or a refusal yields false.
    /// </summary>
    public static async Task<bool> LeaveAsync(RelayEndpoint relay, string channel, byte[] message,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await ClientOf(relay).PostAsJsonAsync(PathOf(channel),
                new LinkMessage(Convert.ToBase64String(message)), RelayJson.Default.LinkMessage, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the next message left under <paramref name="channel"/>, or <see langword="null"/> when
    /// there is none yet or the relay cannot be reached.
    /// </summary>
    public static async Task<byte[]?> TakeAsync(RelayEndpoint relay, string channel, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await ClientOf(relay).GetAsync(PathOf(channel), cancellationToken);
            if (response.StatusCode != HttpStatusCode.OK)
                return null;

            var message = await response.Content.ReadFromJsonAsync(RelayJson.Default.LinkMessage, cancellationToken);
            return Encoded.FromBase64(message?.Sealed);
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    static HttpClient ClientOf(RelayEndpoint relay) => Clients.GetOrAdd(relay, static endpoint => endpoint.Client());

    static string PathOf(string channel) => $"{RelayContract.Link}/{Uri.EscapeDataString(channel)}";
}
