namespace Pelratix.UI.Design;

/// <summary>A line in the conversations list.</summary>
/// <remarks>Pure data, so a filter can hand the list a subset and nothing else has to care.</remarks>
public sealed record ChatLine
{
    /// <summary>A unique identifier for the chat.
    /// Either a person's address or a group's id per
    /// <see cref="Pelratix.Client.ConversationId"/>.</summary>
    public required string Key { get; init; }

    /// <summary>Where activating the line leads - the chat's page.</summary>
    /// <remarks>
    /// Server-relative, and already carrying the thread the search wants
    /// to show, so a line is a finished thing and its row is just an <c>&lt;a&gt;</c>.
    /// </remarks>
    public required string Route { get; init; }

    /// <summary>Its name, else the address.
    /// Addresses are kept readable at the UI layer, so a line never
    /// renders raw base64url or a bare Ed25519 key.</summary>
    public required string Title { get; init; }

    /// <summary>Whether <see cref="Title"/> is the readable form of a
    /// standard one.</summary>
    /// <remarks>
    /// So the row sets it in the mono surface - which pads the colons, so
    /// a label of a standard one does not run to its edge - while a chosen
    /// name does not, as a Cyrillic one would not take to being wrapped in
    /// Cascadia Code.
    /// </remarks>
    public bool IsAddress { get; init; }

    /// <summary>The seeds the glyph is drawn from - one for a person's chat,
    /// one or more for a group's.</summary>
    public required IReadOnlyList<string> Seeds { get; init; }

    /// <summary>Whether the line is a group's, drawn from all of
    /// <see cref="Seeds"/> rather than a person's single one.</summary>
    public bool IsGroup { get; init; }

    /// <summary>The gist of the latest entry - a file's metadata reading,
    /// a location's coordinate form, an invitation's recap.</summary>
    /// <remarks>
    /// The store is the carrier instead of being a second pass over the log -
    /// a file's or a location's or an invitation's form is not entry text, and one
    /// recomputation beside the log's append would be the kind of parallel
    /// agreement that drifts.
    /// </remarks>
    public required string Preview { get; init; }

    /// <summary>What marks whatever opens <see cref="Preview"/>
    /// as the service noting, not the person, having spoken.</summary>
    /// <remarks>
    /// Blank when the person is what is said - the gist then opens straight
    /// on what the person sent, in the same typeface the full line carries.
    /// </remarks>
    public string PreviewLead { get; init; } = string.Empty;

    /// <summary>The typographic mark gisting a kind of entry where the sender himself marks it
    /// (← a reply, ✎ an edit) - absent for the one service note that glyphs its own
    /// <see cref="PreviewLead"/>, the connection-rejected note, else the two would repeat.
    /// </summary>
    public Glyph? PreviewGlyph { get; init; }

    /// <summary>How the gist reads - <see cref="PreviewTone.Unseen"/>
    /// where the latest entry is the counterpart's and no entry of the device's
    /// own has followed it, so the setdown of it stands bold in the list;
    /// <see cref="PreviewTone.Missed"/> where it is a missed call;
    /// <see cref="PreviewTone.Alarm"/> where it is set off as alarming.</summary>
    public PreviewTone Tone { get; init; }

    /// <summary>When the latest entry was - the stamp a line opens with,
    /// already in its readable form.</summary>
    public string Time { get; init; } = string.Empty;

    /// <summary>Whether to show the mark.</summary>
    public bool IsUnseen { get; init; }

    /// <summary>Whether the chat's notifications are muted.</summary>
    public bool IsMuted { get; init; }

    /// <summary>Whether the counterpart is blocked;
    /// a person's chat only, a group having no block.</summary>
    public bool IsBlocked { get; init; }

    /// <summary>The log index of the first entry matching <see cref="Sought"/>,
    /// where the <c>_filter</c> has any - which the row carries as the thread's
    /// <c>at</c>, so the link lights and brings the match up before painting it.</summary>
    /// <remarks>
    /// The identity rather than the position, so the tile re-draws - and so
    /// turns the link - only when a different entry is found, not on every
    /// keystroke that lands on the same one.
    /// </remarks>
    public Guid? Found { get; init; }

    /// <summary>The words to paint over <see cref="Preview"/> once it shows
    /// its own matching entry - so the marking agrees with the thread's,
    /// of a preview being searched; <see langword="null"/> any other time.</summary>
    /// <remarks>
    /// Over the preview and not the name - the preview is where a word most
    /// often sits, and marking a name that comes first in the line would turn
    /// it off long before the list has been read past the first of it.
    /// </remarks>
    public string? Sought { get; init; }
}
