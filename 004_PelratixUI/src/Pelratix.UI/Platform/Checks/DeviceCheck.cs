namespace Pelratix.UI.Platform.Checks;

/// <summary>One self-check's outcome: its name, whether it passed, what it found, and whether it was skipped rather than failed.</summary>
public sealed record DeviceCheck(string Name, bool Passed, string Detail, bool Skipped = false)
{
    /// <summary>
    /// These mirror the positional values, for filtering and counting in the run's log summary.
    /// </summary>
    public bool IsPassed => Passed;

    public bool IsSkipped => Skipped;
}
