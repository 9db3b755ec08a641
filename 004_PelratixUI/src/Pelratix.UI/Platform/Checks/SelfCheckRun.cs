namespace Pelratix.UI.Platform.Checks;

/// <summary>
/// A self-check the session owes either way.
/// </summary>
public sealed class SelfCheckRun
{
    public SelfCheckRun(bool isRequested) => IsRequested = isRequested;

    public bool IsRequested { get; }

    /// <summary>Raised once every owed section has reported.</summary>
    public event Action? Finished;

    /// <summary>
    /// With no subscribers this does nothing, and each call raises Finished again.
    /// </summary>
    public void Finish() => Finished?.Invoke();
}
