using Pelratix.Client;
using Pelratix.Client.Locking;
using Pelratix.Client.Relay;
using Pelratix.Core.Conversations;

namespace Pelratix.UI.Words;

/// <summary>The client's own words, taken from the interface's texts in the current language.</summary>
public sealed class ResourceWording : IWording
{
    /// <inheritdoc />
    public PromptText UnlockPrompt => new(Messages.Unlock.BiometricReason, Messages.Unlock.UsePasscode);

    /// <inheritdoc />
    public PromptText ProtectionPrompt => new(Messages.Protection.BiometricsReason, Messages.Common.Cancel);

    /// <inheritdoc />
    public PromptText DeviceConfirmPrompt => new(Messages.Devices.ConfirmTitle, Messages.Common.Cancel);

    /// <inheritdoc />
    public string You => Messages.Common.You;

    /// <inheritdoc />
    public WakeNotice WakeNotice => new()
    {
        Title = Messages.Settings.WakeNoticeTitle,
        Body = Messages.Settings.WakeNoticeBody,
        Call = Messages.Settings.WakeNoticeCall,
        LettersChannel = Messages.Settings.WakeLettersChannel,
        CallsChannel = Messages.Settings.WakeCallsChannel,
        OpenToTalk = Messages.Settings.WakeOpenToTalk,
        Answer = Messages.Settings.WakeAnswer,
        Decline = Messages.Settings.WakeDecline,
    };

    /// <inheritdoc />
    public string Preview(Message message) => LetterText.Preview(message);
}
