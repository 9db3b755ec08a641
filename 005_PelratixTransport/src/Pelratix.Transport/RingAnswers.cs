using Pelratix.Protocol;
using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace Pelratix.Transport;

/// <summary>
/// Telling the relay that one of its rings was answered, by posting to the
/// relay's <c>/devices/ring/answered</c> route. One HTTP client is kept per
/// relay endpoint.
/// </summary>
public static class RingAnswers
{
    static readonly ConcurrentDictionary<RelayEndpoint, HttpClient> Clients = new();

    /// <summary>
    /// Posts <paramref name="ring"/> as answered at <paramref name="endpoint"/>;
    /// true when the relay accepted it. An unreachable relay, a timeout or a
    /// refusal all yield false.
    /// </summary>
    public static async Task<bool> SendAsync(RelayEndpoint endpoint, string ring,
        CancellationToken cancellationToken)
    {
        HttpClient client = Clients.GetOrAdd(endpoint, static relay => relay.Client());
        try
        {
            using HttpResponseMessage response = await client.PostAsJsonAsync(
                "/devices/ring/answered", new RingAnswer(Ring: ring),
                RelayJson.Default.RingAnswer, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout counts like an unreachable host.
            return false;
        }
    }
}
