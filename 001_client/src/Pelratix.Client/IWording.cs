using Pelratix.Client.Locking;
using Pelratix.Client.Relay;
using Pelratix.Core.Conversations;

namespace Pelratix.Client;

/// <summary>
/// The words a host says for itself, shown where Core's own words fit nowhere — a <c>sealed</c>
/// has no words for the reader, and the lock screen's prompts say how the passcode is read. A
/// host supplies what the platform calls it and its conventions; nothing here says which words
/// are right, beyond what Core's grammars already require of them.
/// </summary>
public interface IWording
{
    /// <summary>How the lock screen introduces reading the passcode once remembered.</summary>
    PromptText UnlockPrompt { get; }

    /// <summary>How the lock screen introduces getting the passcode to remember first.</summary>
    PromptText ProtectionPrompt { get; }

    /// <summary>How confirming a device with a recovery code introduces reading it back.</summary>
    PromptText DeviceConfirmPrompt { get; }

    /// <summary>What a note's author is called where your own messages would say something else.</summary>
    string You { get; }

    /// <summary>The words a system notification says where the payload itself stays private.</summary>
    WakeNotice WakeNotice { get; }

    /// <summary>What a message reads as in a notification about it — placeholder words, for Core's grammar they need to match.</summary>
    string Preview(Message message);
}
