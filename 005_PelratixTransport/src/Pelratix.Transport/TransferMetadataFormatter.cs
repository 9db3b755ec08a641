/*
 * Encodes TransferMetadata for MessagePack as a six-entry map keyed by property name, so a reader
 * matches fields by key rather than by position. HubOptions takes the SignalR MessagePack hub
 * protocol's default serializer options and puts this formatter in front of their resolver.
 * TransferMetadata then goes through Serialize and Deserialize, while every other type still uses
 * the default formatters.
 */
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.SignalR;
using Snail.Toolkit.SignalR.Reactive.Transfers;

namespace Pelratix.Transport;

/// <summary>
/// Writes the transfer-acknowledgement envelope as a keyed map and reads it
/// back tolerantly: unknown keys are skipped and missing ones take defaults.
/// </summary>
internal sealed class TransferMetadataFormatter : IMessagePackFormatter<TransferMetadata?>
{
  /// <summary>
  /// These strings are both written as map keys and matched in Deserialize, so renaming one stops
  /// older payloads from being read into that field.
  /// </summary>
  private const string TransferIdKey = "TransferId";
  private const string SessionIdKey = "SessionId";
  private const string ChannelKey = "Channel";
  private const string IsAckKey = "IsAck";
  private const string VersionKey = "Version";
  private const string AttemptKey = "Attempt";

  public static MessagePackSerializerOptions HubOptions { get; } =
      WithFormatter(new MessagePackHubProtocolOptions().SerializerOptions);

  public void Serialize(
      ref MessagePackWriter writer,
      TransferMetadata? value,
      MessagePackSerializerOptions options)
  {
    if (value is null)
    {
      writer.WriteNil();

      return;
    }

    // The header count must equal the number of key/value pairs written below; adding a field
    // means raising it.
    writer.WriteMapHeader(6);
    writer.Write(TransferIdKey);
    writer.Write(value.TransferId);
    writer.Write(SessionIdKey);
    writer.Write(value.SessionId);
    writer.Write(ChannelKey);
    writer.Write(value.Channel);
    writer.Write(IsAckKey);
    writer.Write(value.IsAck);
    writer.Write(VersionKey);
    writer.Write(value.Version);
    writer.Write(AttemptKey);
    writer.Write(value.Attempt);
  }

  public TransferMetadata? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
  {
    if (reader.TryReadNil())
    {
      return null;
    }

    // DepthStep raises reader.Depth and throws once the options' nesting limit is passed; the
    // finally block takes the increment back even when reading fails.
    options.Security.DepthStep(ref reader);
    try
    {
      // Defaults for absent keys: a map holding only TransferId "t1" yields empty SessionId,
      // Channel "default", IsAck true, Version 2 and a null Attempt.
      var transferId = string.Empty;
      var sessionId = string.Empty;
      var channel = "default";
      var isAck = true;
      var version = 2;
      string? attempt = null;
      var count = reader.ReadMapHeader();
      for (var index = 0; index < count; index++)
      {
        switch (reader.ReadString())
        {
          case TransferIdKey:
            // A nil string value is treated the same as a missing key.
            transferId = reader.ReadString() ?? string.Empty;
            break;
          case SessionIdKey:
            sessionId = reader.ReadString() ?? string.Empty;
            break;
          case ChannelKey:
            channel = reader.ReadString() ?? "default";
            break;
          case IsAckKey:
            isAck = reader.ReadBoolean();
            break;
          case VersionKey:
            version = reader.ReadInt32();
            break;
          case AttemptKey:
            attempt = reader.ReadString();
            break;
          default:
            // Skip consumes the whole unknown value, nested maps or arrays included, so the next
            // ReadString lands on a key.
            reader.Skip();
            break;
        }
      }

      return new TransferMetadata(transferId, sessionId, channel, isAck, version, attempt);
    }
    finally
    {
      reader.Depth--;
    }
  }

  /// <summary>
  /// Formatters in the first array are consulted before defaults.Resolver, which serves every other
  /// type.
  /// </summary>
  static MessagePackSerializerOptions WithFormatter(MessagePackSerializerOptions defaults)
  {
    return defaults.WithResolver(
        CompositeResolver.Create(
            new IMessagePackFormatter[]
            {
              new TransferMetadataFormatter(),
            },
            new IFormatterResolver[]
            {
              defaults.Resolver,
            }));
  }
}
