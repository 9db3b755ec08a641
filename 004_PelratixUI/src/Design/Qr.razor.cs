using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using QRCoder;

namespace Pelratix.UI.Design;

/// <summary>
/// A scannable code for a link, painted in SVG from the code's own module matrix.
/// </summary>
public class Qr : ComponentBase
{
    private const string Scope = "b-cw5d2fsjfp";

    /// <summary>The specification's minimum quiet zone: four modules on every side.</summary>
    private const int QuietZone = 4;

    /// <summary>The width of the code in modules, without the quiet zone.</summary>
    private int _modules;

    /// <summary>The text the current path was traced from, so the same link is not re-encoded on every render.</summary>
    private string? _encoded;

    private string _path = string.Empty;

    /// <summary>The text encoded into the code.</summary>
    [Parameter, EditorRequired]
    public required string Text { get; set; }

    /// <summary>
    /// The code's accessible name — an <c>img</c>, unlike the ornamental seals beside it.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>The paper's corner radius: a sixteenth of the code's width, in module units.</summary>
    private string Radius => (_modules / 16.0).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Encodes at level L, only when the text changed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Text == _encoded)
        {
            return;
        }

        using var encoder = new QRCodeGenerator();

        using var data = encoder.CreateQrCode(Text, QRCodeGenerator.ECCLevel.L);

        var rows = data.ModuleMatrix;

        _modules = rows.Count - 8;
        _path = Trace(rows);
        _encoded = Text;
    }

    /// <summary>
    /// Each maximal run of dark modules as one rectangular subpath. Coordinates are module
    /// units behind a viewport of exactly the modules, so the markup's size is what scales —
    /// never the digits.
    /// </summary>
    private static string Trace(List<System.Collections.BitArray> rows)
    {
        var path = new StringBuilder();

        for (var y = QuietZone; y < rows.Count - QuietZone; y++)
        {
            var row = rows[y];

            for (var x = QuietZone; x < row.Count - QuietZone; x++)
            {
                if (!row[x])
                {
                    continue;
                }

                var start = x;

                while (x + 1 < row.Count - QuietZone && row[x + 1])
                {
                    x++;
                }

                var length = x - start + 1;

                path.Append($"M{start - QuietZone} {y - QuietZone}h{length}v1h-{length}z");
            }
        }

        return path.ToString();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var size = _modules + 2;

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "qr-code");
        builder.AddAttribute(2, "viewBox", "-1 -1 " + size.ToString() + " " + size.ToString());
        builder.AddAttribute(3, "role", "img");
        builder.AddAttribute(4, "aria-label", Label);
        builder.AddAttribute(5, "shape-rendering", "crispEdges");
        builder.AddAttribute(6, Scope);

        builder.OpenElement(7, "rect");
        builder.AddAttribute(8, "x", "-1");
        builder.AddAttribute(9, "y", "-1");
        builder.AddAttribute(10, "width", size);
        builder.AddAttribute(11, "height", size);
        builder.AddAttribute(12, "rx", Radius);
        builder.AddAttribute(13, "class", "paper");
        builder.AddAttribute(14, Scope);
        builder.CloseElement();

        builder.AddMarkupContent(15, "\r\n    ");

        builder.OpenElement(16, "path");
        builder.AddAttribute(17, "d", _path);
        builder.AddAttribute(18, "class", "ink");
        builder.AddAttribute(19, Scope);
        builder.CloseElement();

        builder.CloseElement();
    }
}
