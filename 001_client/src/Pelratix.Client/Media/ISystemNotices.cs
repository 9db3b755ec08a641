using Pelratix.Client.Relay;

namespace Pelratix.Client.Media;

/// <summary>
/// A notification the operating system shows while its program is in the background —
/// <see cref="ICallBackground"/>'s counterpart off mobile, where a squeal in a tray is no
/// campaign, and on mobile the surface an arriving message rings through and a relay push reaches.
/// </summary>
/// <remarks>
/// Ringing again supersedes what is showing — a second message makes one notification about two,
/// never a stack — and <see cref="Hush"/> takes it away once the reader is anywhere else: back in
/// the chat the message is already in front of them.
/// </remarks>
public interface ISystemNotices
{
    /// <summary>A message has arrived, whose words may match nothing on the device that gets asked.</summary>
    void Letter(WakeNotice words);

    /// <summary>A story the reader's device does not hold has been told.</summary>
    void Ring(WakeNotice words);

    /// <summary>What is showing is in hand — or ceased to be.</summary>
    void Hush();
}
