using System.Net.Http;

using Microsoft.AspNetCore.Http.Connections;

namespace Pelratix.Transport;

/// <summary>
/// Relay bağlantı noktası.
/// </summary>
/// <param name="Address">Relay URL'si.</param>
public sealed record RelayEndpoint(Uri Address)
{
    /// <summary>
    /// Bağlantıda kullanılacak işleyiciyi belirtir.
    /// </summary>
    public Func<HttpMessageHandler>? Handler { get; init; }

    /// <summary>
    /// Desteklenen taşıma türlerini belirtir.
    /// </summary>
    public HttpTransportType Transports { get; init; } = HttpTransportType.WebSockets | HttpTransportType.LongPolling;

    /// <summary>
    /// Kullanıcı metninden Pelratix relay bağlantı noktası oluşturur.
    /// </summary>
    /// <param name="typed">Relay metni.</param>
    /// <returns>Geçerli HTTPS uç noktası veya <see langword="null"/>.</returns>
    public static RelayEndpoint? FromTyped(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return null;
        }

        var value = typed.Trim();
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = $"{Uri.UriSchemeHttps}://{value}";
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !IsPlainHttpAllowed(uri))))
        {
            return null;
        }

        return new(new Uri(uri.GetLeftPart(UriPartial.Authority)));
    }

    /// <summary>
    /// Pelratix API çağrıları için yapılandırılmış bir HTTP istemcisi üretir.
    /// </summary>
    internal HttpClient Client()
        => Handler is null
            ? new() { BaseAddress = Address }
            : new(Handler(), disposeHandler: true) { BaseAddress = Address };

    private static bool IsPlainHttpAllowed(Uri _)
        => false;
}
