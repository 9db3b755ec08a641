namespace Pelratix.UI.Design;

/// <summary>
/// A position in an ordered flow: one bar per step, the current one marked, those behind it done and the rest
/// quiet; beneath it, <c>Step current of total</c>. That caption is also the group's name for the screen reader.
/// </summary>
/// <remarks>
/// The bars carry no numbers and are hidden from the screen reader, so the caption says the same thing in words.
/// </remarks>
public partial class Steps : ComponentBase
{
    /// <summary>
    /// The step being worked on. This one is not yet done.
    /// </summary>
    [Parameter, EditorRequired]
    public required int Current { get; set; }

    /// <summary>
    /// How many bars, how many steps there are in all.
    /// </summary>
    [Parameter, EditorRequired]
    public required int Total { get; set; }

    /// <summary>
    /// The caption beneath the bars, which also names the group.
    /// </summary>
    private string Text => Messages.Format(Messages.Onboarding.Step, Current, Total);
}
