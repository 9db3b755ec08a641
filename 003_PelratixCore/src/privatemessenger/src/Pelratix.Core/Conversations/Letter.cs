/*
 * Holds one letter for System.Text.Json: WrittenAt must be present when reading, a null Group is
 * left out of written JSON, and the three flags are never serialized.
 */
using System;
using System.Text.Json.Serialization;
using Pelratix.Core.Conversations;

namespace Pelratix.Core.Conversations;

public class Letter {
  public Guid Id { get; init; }
  /// <summary>
  /// Deserializing JSON that lacks this property throws a JsonException.
  /// </summary>
  [JsonRequired]
  public DateTimeOffset WrittenAt { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public Guid? Group { get; init; }

  [JsonIgnore]
  public virtual bool IsKept { get; set; }
  [JsonIgnore]
  public virtual bool IsRinging { get; set; }
  [JsonIgnore]
  public virtual bool IsQuiet { get; set; }
}
