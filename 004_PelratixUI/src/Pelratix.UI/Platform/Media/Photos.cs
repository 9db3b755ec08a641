using Pelratix.Core.Conversations;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// Photos and videos for the bubbles, through <c>wwwroot/photo.js</c>: an
/// object URL per photo, drawn where <see cref="Letter"/> carries one — in
/// the browser a decoded photo is a handle, and <c>&lt;img&gt;</c> is the
/// browser's to draw with.
/// </summary>
public sealed class Photos(IJSRuntime script)
{
    public const string VideoName = "video.mp4";
    public const string VideoType = "video/mp4";

    // The containers a phone records in; a file is told to be a video by
    // its name's extension.
    private static readonly string[] VideoExtensions = [".mp4", ".m4v", ".mov", ".3gp", ".webm", ".mkv"];

    /// <summary>
    /// Each value is an object URL that stays alive in the page until it is revoked.
    /// </summary>
    private readonly Dictionary<Guid, string> _urls = [];

    /// <summary>
    /// The prefix check is case-sensitive: "image/png" counts as a photo, but "Image/PNG" does not.
    /// </summary>
    public static bool IsPhoto(Letter letter) =>
        letter is Attachment { MediaType: var type } && type.StartsWith("image/", StringComparison.Ordinal);

    // An attachment is a video when its name ends in one of the video
    // extensions, in any case.
    public static bool IsVideo(Letter letter) =>
        letter is Attachment { Name: var name } && VideoExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    // The URL of a message's media; a second ask gives the url drawn first,
    // and never keeps a second URL for the same message.
    public async ValueTask<string?> UrlOfAsync(Message message)
    {
        // A URL already drawn for the message is handed out again, with no call to the page.
        if (_urls.TryGetValue(message.Id, out string? url))
            return url;

        (byte[]? content, string? mediaType) = message.Letter switch
        {
            Attachment photo => (photo.Content, photo.MediaType),
            VideoNote video => (video.Content, video.MediaType),
            Sticker sticker => (sticker.Content, sticker.MediaType),
            _ => (null, null),
        };

        if (content is null)
            return null;

        try
        {
            url = await script.InvokeAsync<string>("pelratix.photo.url", content, mediaType);
        }
        catch (JSException)
        {
            // Nothing is stored on a refusal, so the next ask tries again.
            return null;
        }

        // While awaiting, another ask for the same message may have stored a URL. That first URL
        // wins, and this one is revoked, so only one stays per message.
        if (_urls.TryGetValue(message.Id, out string? first))
        {
            await script.InvokeVoidAsync("pelratix.photo.revoke", url);

            return first;
        }

        _urls[message.Id] = url;

        return url;
    }

    // Every URL drawn is let go.
    public async Task ForgetAsync()
    {
        // The map is snapshotted and cleared before the awaits. An ask made meanwhile draws a
        // fresh URL instead of getting one about to be revoked.
        string[] drawn = [.. _urls.Values];
        _urls.Clear();

        foreach (string url in drawn)
            await script.InvokeVoidAsync("pelratix.photo.revoke", url);
    }
}
