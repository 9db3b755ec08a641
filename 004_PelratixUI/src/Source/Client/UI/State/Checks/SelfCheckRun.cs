namespace Pelratix.UI.State.Checks;

/// <summary>One act of self-check, shared between the sheet that asks about it and the screen that shows it.</summary>
public sealed class SelfCheckRun(bool isRequested)
{
    /// <summary>Whether the person asked for the check rather than coming upon it afterwards.</summary>
    public bool IsRequested { get; } = isRequested;

    public event Action? Finished;

    public void Finish()
    {
        Finished?.Invoke();
    }
}
