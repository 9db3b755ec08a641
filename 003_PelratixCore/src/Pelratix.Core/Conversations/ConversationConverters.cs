using System.Text.Json;
using System.Text.Json.Serialization;
using Pelratix.Core.Resources.Conversations;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Converter for <see cref="Card"/> serialization.
/// </summary>
/// <remarks>
/// Uses the <see cref="CardEnvelope"/> source-generated helper to avoid trimming warnings
/// that would occur from a direct JsonSerializer call with an arbitrary type.
/// </remarks>
internal sealed class CardJsonConverter : JsonConverter<Card>
{
    /// <summary>
    /// Deserializes a <see cref="Card"/> from JSON using the source-generated envelope.
    /// </summary>
    /// <remarks>
    /// Uses the generated <see cref="CardEnvelope"/> to avoid trimming warnings from a
    /// direct <see cref="JsonSerializer"/> call with an arbitrary type.
    /// </remarks>
    public override Card Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options
    ) {
        // JsonElement handles arbitrary JSON without trimming issues.
        JsonElement element = JsonElement.ParseValue(ref reader);
        CardEnvelope envelope = element.Deserialize(
            CardEnvelopeJson.Default.CardEnvelope
        ) ?? throw new JsonException("Expected a card envelope.");

        // Shortcut to known card type based on discriminator.
        string json = element.GetRawText();
        return envelope.Type switch {
            Card.File => JsonSerializer.Deserialize<FileCard>(
                json, PelratixJson.Default.FileCard
            ) ?? throw new JsonException("Expected a file card."),
            Card.Envelope => JsonSerializer.Deserialize<EnvelopeCard>(
                json, PelratixJson.Default.EnvelopeCard
            ) ?? throw new JsonException("Expected an envelope card."),
            Card.Event => JsonSerializer.Deserialize<EventCard>(
                json, PelratixJson.Default.EventCard
            ) ?? throw new JsonException("Expected an event card."),
            Card.Link => JsonSerializer.Deserialize<LinkCard>(
                json, PelratixJson.Default.LinkCard
            ) ?? throw new JsonException("Expected a link card."),
            Card.Items => JsonSerializer.Deserialize<ItemsCard>(
                json, PelratixJson.Default.ItemsCard
            ) ?? throw new JsonException("Expected a list card."),
            Card.Member => JsonSerializer.Deserialize<MemberCard>(
                json, PelratixJson.Default.MemberCard
            ) ?? throw new JsonException("Expected a member card."),
            Card.Post => JsonSerializer.Deserialize<PostCard>(
                json, PelratixJson.Default.PostCard
            ) ?? throw new JsonException("Expected a post card."),
            Card.Profile => JsonSerializer.Deserialize<ProfileCard>(
                json, PelratixJson.Default.ProfileCard
            ) ?? throw new JsonException("Expected a profile card."),
            _ => throw new JsonException(
                $"Unknown card type: '{envelope.Type}'."
            )
        };
    }

    /// <summary>
    /// Serializes a <see cref="Card"/> to JSON.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer, Card value, JsonSerializerOptions options
    ) {
        switch (value) {
            case FileCard fileCard:
                JsonSerializer.Serialize(
                    writer, fileCard, PelratixJson.Default.FileCard
                );
                break;
            case EnvelopeCard envelopeCard:
                JsonSerializer.Serialize(
                    writer, envelopeCard, PelratixJson.Default.EnvelopeCard
                );
                break;
            case EventCard eventCard:
                JsonSerializer.Serialize(
                    writer, eventCard, PelratixJson.Default.EventCard
                );
                break;
            case LinkCard linkCard:
                JsonSerializer.Serialize(
                    writer, linkCard, PelratixJson.Default.LinkCard
                );
                break;
            case ItemsCard itemsCard:
                JsonSerializer.Serialize(
                    writer, itemsCard, PelratixJson.Default.ItemsCard
                );
                break;
            case MemberCard memberCard:
                JsonSerializer.Serialize(
                    writer, memberCard, PelratixJson.Default.MemberCard
                );
                break;
            case PostCard postCard:
                JsonSerializer.Serialize(
                    writer, postCard, PelratixJson.Default.PostCard
                );
                break;
            case ProfileCard profileCard:
                JsonSerializer.Serialize(
                    writer, profileCard, PelratixJson.Default.ProfileCard
                );
                break;
            default:
                throw new JsonException(
                    $"Unknown card type: '{value.GetType().Name}'."
                );
        }
    }
}

/// <summary>
/// Converter for <see cref="Deliverable"/> serialization.
/// </summary>
/// <remarks>
/// Uses the <see cref="DeliverableEnvelope"/> source-generated helper to avoid trimming warnings
/// that would occur from a direct JsonSerializer call with an arbitrary type.
/// </remarks>
internal sealed class DeliverableJsonConverter : JsonConverter<Deliverable>
{
    /// <summary>
    /// Deserializes a <see cref="Deliverable"/> from JSON using the source-generated envelope.
    /// </summary>
    /// <remarks>
    /// Uses the generated <see cref="DeliverableEnvelope"/> to avoid trimming warnings from a
    /// direct <see cref="JsonSerializer"/> call with an arbitrary type.
    /// </remarks>
    public override Deliverable Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options
    ) {
        // JsonElement handles arbitrary JSON without trimming issues.
        JsonElement element = JsonElement.ParseValue(ref reader);
        DeliverableEnvelope envelope = element.Deserialize(
            DeliverableEnvelopeJson.Default.DeliverableEnvelope
        ) ?? throw new JsonException("Expected a deliverable envelope.");

        // Shortcut to known deliverable type based on discriminator.
        string json = element.GetRawText();
        return envelope.Type switch {
            Deliverable.Carrier => JsonSerializer.Deserialize<CarrierDeliverable>(
                json, PelratixJson.Default.CarrierDeliverable
            ) ?? throw new JsonException("Expected a carrier deliverable."),
            Deliverable.Unsupported => JsonSerializer.Deserialize<UnsupportedDeliverable>(
                json, PelratixJson.Default.UnsupportedDeliverable
            ) ?? throw new JsonException("Expected an unsupported deliverable."),
            _ => throw new JsonException(
                $"Unknown deliverable type: '{envelope.Type}'."
            )
        };
    }

    /// <summary>
    /// Serializes a <see cref="Deliverable"/> to JSON.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer, Deliverable value, JsonSerializerOptions options
    ) {
        switch (value) {
            case CarrierDeliverable carrierDeliverable:
                JsonSerializer.Serialize(
                    writer, carrierDeliverable, PelratixJson.Default.CarrierDeliverable
                );
                break;
            case UnsupportedDeliverable unsupportedDeliverable:
                JsonSerializer.Serialize(
                    writer, unsupportedDeliverable, PelratixJson.Default.UnsupportedDeliverable
                );
                break;
            default:
                throw new JsonException(
                    $"Unknown deliverable type: '{value.GetType().Name}'."
                );
        }
    }
}
