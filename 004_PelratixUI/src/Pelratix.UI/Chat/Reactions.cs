/*
 * Groups a message's reactions by emoji for display and answers which reaction the current user
 * left and whether a message accepts reactions.
 */
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.UI.Chat;

public readonly record struct Reacted(string Emoji, int Count, bool IsMine);

public static class Reactions
{
    public static IReadOnlyList<string> Offered { get; } =
        ["👍", "❤️", "😂", "😮", "😢", "🙏"];

    /// <summary>
    /// Reactions 👍 from A, ❤️ from B and 👍 from self give (👍, 2, true) then (❤️, 1, false), in
    /// order of first appearance.
    /// </summary>
    public static IReadOnlyList<Reacted> Of(Message message, Address? self) => [
        ..message.Reactions.GroupBy(reaction => reaction.Emoji, StringComparer.Ordinal)
                 .Select(same => new Reacted(
                     same.Key,
                     same.Count(),
                     same.Any(reaction => reaction.From == self)))];

    public static string? Mine(Message message, Address self)
        => message.Reactions.FirstOrDefault(reaction => reaction.From == self).Emoji;

    public static bool CanTake(Message message) => message.Letter is Note or Attachment or VoiceNote or VideoNote or Sticker;
}
