using Pelratix.Client.Locking;

namespace Pelratix.UI.Entry;

/// <summary>What can be gathered towards a passcode: the first entry, its repetition, and the rules they are judged by.</summary>
public sealed record PasscodeDraft(string First, string Second)
{
    /// <summary>The shortest a passcode may be.</summary>
    public const int MinimumLength = 8;

    /// <summary>Nothing entered yet.</summary>
    public static PasscodeDraft Empty { get; } = new(string.Empty, string.Empty);

    /// <summary>At least <see cref="MinimumLength"/> characters were entered.</summary>
    public bool IsLongEnough => First.Length >= MinimumLength;

    /// <summary>The passcode is one every tool cracks at once.</summary>
    public bool IsTrivial => PasscodeStrength.IsTrivial(First);

    /// <summary>The repetition is underway and does not agree — quietly, until there is something to find wrong.</summary>
    public bool IsMismatch => Second.Length > 0 && Second.Length >= First.Length && !string.Equals(First, Second, StringComparison.Ordinal);

    /// <summary>What the form is able to Set.</summary>
    public bool IsAcceptable => IsLongEnough && string.Equals(First, Second, StringComparison.Ordinal);
}
