namespace Pelratix.UI.Contacts;

/// <summary>Whether a report was taken, and the words that say so. A class, not a record: each outcome is its own, so a second one restarts the toast.</summary>
public sealed class ReportOutcome(bool isTaken)
{
    public bool IsTaken { get; } = isTaken;

    public string Text => IsTaken ? Messages.Report.Sent : Messages.Report.Failed;
}
