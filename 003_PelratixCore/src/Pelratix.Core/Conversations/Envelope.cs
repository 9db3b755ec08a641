using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Chat;
using Pelratix.Core.Resources.Conversations;
using Pelratix.Isolated;
using Attribute = Pelratix.Core.Resources.Attribute;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Represents a piece of content received by a recipient.
/// </summary>
public sealed record Envelope
{
    /// <summary>Creates an envelope.</summary>
    [SetsRequiredMembers]
    public Envelope(byte[] envelopeKey, AttributeFilter? filter, Dictionary<string, Deliverable> deliverables, Attribute[] attributes, string localName)
        => (EnvelopeKey, Filter, Deliverables, Attributes, LocalName) = (envelopeKey, filter, deliverables, attributes, localName);

    /// <summary>Gets envelope identifier.</summary>
    public byte[] EnvelopeKey { get; private set; }

    /// <summary>Gets one or more opaque objs.</summary>
    [SensitiveData]
    required public Dictionary<string, Deliverable> Deliverables { get; set; }

    /// <summary>Gets attributes associated with the chat-local entity.</summary>
    /// <remarks>Allows peer to map to a local entity.</remarks>
    public Attribute[] Attributes { get; private set; }

    /// <summary>Gets the chat-local name of this envelope.</summary>
    public string LocalName { get; private set; }

    /// <summary>Gets filter as used to look up the value in <see cref="Entry.Filter"/>.</summary>
    public AttributeFilter? Filter { get; private set; }

    private string DebuggerDisplay => $"Name = {LocalName}; EnvelopeKey = {EnvelopeKey.ToHex()}";

    /// <summary>Returns debug-friendly string.</summary>
    public override string ToString() => DebuggerDisplay;
}
