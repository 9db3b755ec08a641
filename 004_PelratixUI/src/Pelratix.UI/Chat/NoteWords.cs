/*
 * Renders a note as styled runs of text, taken in order from Marks.Runs. Each run's style flags
 * become utility classes, and a quote run that begins a line gets a thin bar in front of it.
 */
namespace Pelratix.UI.Chat;

using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// One note,  with its words laid on.
/// </summary>
public sealed class NoteWords : ComponentBase {
    private const string Mono = "font-(family-name:--font-mono) text-[0.93em]";
    private const string Bar = "mr-1.5 inline-block h-[1.05em] w-[3px] translate-y-[0.16em] rounded-full bg-current";

    /// <summary>
    /// The note.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required string Text { get; set; }

    /// <summary>
    /// The classes that draw a style.
    /// </summary>
    public static string? ClassesOf(MarkStyle style) {
        string?[] names = [
            style.HasFlag(MarkStyle.Bold) ? "font-bold" : null,
            style.HasFlag(MarkStyle.Italic) ? "italic" : null,
            style.HasFlag(MarkStyle.Struck) ? "line-through" : null,
            style.HasFlag(MarkStyle.Code) ? Mono : null];
        string joined = string.Join(' ', names.Where(name => name is not null));
        // With no flags set this gives null rather than an empty string, so callers can write bare
        // text without a span. For example, Bold with Code gives "font-bold" followed by the mono
        // classes.
        return joined.Length == 0 ? null : joined;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // The first run starts a line. After that, a run starts a line only if the one before it
        // ended with a newline, so a quote that carries on mid-line gets no second bar.
        bool atStart = true;
        foreach (MarkedRun run in Marks.Runs(Text)) {
            if (run.Style.HasFlag(MarkStyle.Quote) && atStart) {
                AddBar(builder);
            }

            AddWords(builder, run);
            atStart = run.Text.EndsWith('\n');
        }
    }

    /// <summary>
    /// The bar is hidden from screen readers, being decoration only.
    /// </summary>
    private static void AddBar(RenderTreeBuilder builder) {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", Bar);
        builder.AddAttribute(2, "data-quote", string.Empty);
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.CloseElement();
    }

    private static void AddWords(RenderTreeBuilder builder, MarkedRun run) {
        string? classes = ClassesOf(run.Style);
        if (classes is null) {
            builder.AddContent(4, run.Text);
            return;
        }

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", classes);
        builder.AddContent(7, run.Text);
        builder.CloseElement();
    }
}
