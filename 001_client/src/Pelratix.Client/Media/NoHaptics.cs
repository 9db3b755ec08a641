namespace Pelratix.Client.Media;

/// <summary>Silent by default. A host should own the phone's single vibrator.</summary>
public sealed class NoHaptics : IHaptics
{
    public void Play(Haptic haptic)
    {
    }
}
