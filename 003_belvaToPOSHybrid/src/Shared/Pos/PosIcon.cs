/*
 * Renders an inline SVG icon: the name picks path data from a fixed table, drawn as round-capped
 * strokes on a 24 by 24 view box. Any Size therefore scales the same shape, and the icon takes its
 * colour from the surrounding text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// A line icon by name, drawn in the current text colour. The action icons have their own
/// shapes; any other name draws a small dot in the same box, so buttons keep their size.
/// </summary>
public class PosIcon : ComponentBase
{
    /// <summary>
    /// Path data in the 24-unit view box, keyed by icon name; lookups are case-sensitive, so
    /// "Check" misses and draws the dot.
    /// </summary>
    private static readonly Dictionary<string, string> Shapes = new()
    {
        ["x"] = "M18 6 6 18M6 6l12 12",
        ["check"] = "M20 6 9 17l-5-5",
        ["plus"] = "M12 5v14M5 12h14",
        ["minus"] = "M5 12h14",
        ["search"] = "M11 4a7 7 0 1 0 0 14 7 7 0 0 0 0-14zM21 21l-5-5",
        ["chevron-right"] = "m9 18 6-6-6-6",
        ["chevron-down"] = "m6 9 6 6 6-6",
        ["chevron-up"] = "m18 15-6-6-6 6",
        ["arrow-left"] = "M19 12H5M12 19l-7-7 7-7",
        ["arrow-right"] = "M5 12h14M12 5l7 7-7 7",
        ["log-out"] = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4M16 17l5-5-5-5M21 12H9",
        ["log-in"] = "M15 3h4a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2h-4M10 17l5-5-5-5M15 12H3",
        ["lock"] = "M5 11h14v10H5zM8 11V7a4 4 0 0 1 8 0v4",
        ["user"] = "M20 21a8 8 0 0 0-16 0M12 3a5 5 0 1 0 0 10 5 5 0 0 0 0-10z",
        ["bell"] = "M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9M10 21h4",
        ["check-circle"] = "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM8 12l3 3 5-6",
        ["x-circle"] = "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM15 9l-6 6M9 9l6 6",
        ["alert-triangle"] = "M12 3 2 21h20zM12 9v5M12 17v1",
        ["info"] = "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM12 11v6M12 7v1",
        ["layout-grid"] = "M3 3h7v7H3zM14 3h7v7h-7zM3 14h7v7H3zM14 14h7v7h-7z",
        ["shopping-cart"] = "M3 3h2l3 12h11l2-8H6M9 20h1M17 20h1",
        ["inbox"] = "M22 12h-6l-2 3h-4l-2-3H2M5 5h14l3 7v7H2v-7z",
        ["shirt"] = "M8 3 3 6l2 5 3-1v11h8V10l3 1 2-5-5-3a4 4 0 0 1-8 0z",
        ["receipt"] = "M5 2v20l3-2 3 2 3-2 3 2 3-2V2l-3 2-3-2-3 2-3-2-3 2zM9 8h6M9 12h6",
        ["users"] = "M16 21a6 6 0 0 0-12 0M10 3a4 4 0 1 0 0 8 4 4 0 0 0 0-8zM22 21a6 6 0 0 0-4-5.6M16 3.1a4 4 0 0 1 0 7.8",
        ["package"] = "M3 7l9-4 9 4v10l-9 4-9-4zM3 7l9 4 9-4M12 11v10",
        ["wallet"] = "M3 6h16v14H3zM3 6l12-3v3M15 13h2",
        ["zap"] = "M13 2 4 14h7l-1 8 9-12h-7z",
        ["clock"] = "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM12 6v6l4 2",
        ["eye"] = "M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12zM12 9a3 3 0 1 0 0 6 3 3 0 0 0 0-6z",
        ["eye-off"] = "M3 3l18 18M10.6 5.1A10 10 0 0 1 12 5c6 0 10 7 10 7a17 17 0 0 1-3 3.7M6.6 6.6A17 17 0 0 0 2 12s4 7 10 7a10 10 0 0 0 5.4-1.6",
        ["key-round"] = "M15 2a7 7 0 1 1-6.3 10L2 18.7V22h3.3l6.7-6.7A7 7 0 0 1 15 2zM16.5 7.5h.01",
        ["monitor"] = "M3 4h18v12H3zM8 20h8M12 16v4",
        ["settings"] = "M12 9a3 3 0 1 0 0 6 3 3 0 0 0 0-6zM12 2v3M12 19v3M4.2 4.2l2.1 2.1M17.7 17.7l2.1 2.1M2 12h3M19 12h3M4.2 19.8l2.1-2.1M17.7 6.3l2.1-2.1",
    };

    /// <summary>
    /// Unknown or empty names are not an error; they draw the fallback.
    /// </summary>
    [Parameter] public string Name { get; set; } = "";
    /// <summary>
    /// Pixel width and height; the view box stays 24 units, so 16 draws each unit at two thirds of
    /// a pixel.
    /// </summary>
    [Parameter] public int Size { get; set; } = 16;
    /// <summary>
    /// In view-box units, so the line thickens in proportion as Size grows.
    /// </summary>
    [Parameter] public double StrokeWidth { get; set; } = 2;
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // With no Class this yields "pos-icon" alone, the trailing space trimmed.
        builder.AddAttribute(1, "class", $"pos-icon {Class}".TrimEnd());
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        // Outline only: shapes are never filled, and the stroke takes the CSS text colour.
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", StrokeWidth);
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // Hidden from screen readers, so a button holding only an icon needs its own accessible
        // label.
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.OpenElement(11, "path");
        // Names missing from Shapes draw this fallback path.
        builder.AddAttribute(12, "d", Shapes.GetValueOrDefault(Name, "M12 10.5a1.5 1.5 0 1 0 0 3 1.5 1.5 0 0 0 0-3z"));
        builder.CloseElement();
        builder.CloseElement();
    }
}
