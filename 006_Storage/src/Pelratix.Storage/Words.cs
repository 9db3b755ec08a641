using Pelratix.Core.Conversations;

namespace Pelratix.Storage;

/// <summary>The lowercase form letters and typed queries are compared in; a query is also trimmed.</summary>
internal static class Words
{
    /// <summary>
    /// Invariant lowering, so letters and queries match alike under any current culture.
    /// </summary>
    public static string Of(Letter letter) => letter switch
    {
        Note note => note.Body.ToLowerInvariant(),
        Attachment attachment => attachment.Name.ToLowerInvariant(),
        _ => null!,
    };

    public static string Query(string typed) => typed.Trim().ToLowerInvariant();
}
