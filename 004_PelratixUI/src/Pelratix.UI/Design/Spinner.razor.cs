namespace Pelratix.UI.Design;

/// <summary>
/// An indeterminate activity indicator. It never says what is being waited for.
/// </summary>
public partial class Spinner : ComponentBase
{
    /// <summary>
    /// The outer diameter, in CSS pixels.
    /// </summary>
    [Parameter]
    public int Size { get; set; } = 18;

    /// <summary>
    /// A name for the screen reader, in place of the generic one.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }
}
