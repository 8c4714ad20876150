/*
 * Draws a centred placeholder block with an icon, a title, optional body text and optional child
 * content such as a button. Each boolean flag only adds a modifier class to the icon or title, and
 * Small also shrinks the icon.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Centred "nothing here" block.
/// </summary>
public class PosEmptyState : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "package";
    [Parameter] public string Title { get; set; } = "Nothing here";
    [Parameter] public string? Text { get; set; }
    [Parameter] public bool Muted { get; set; }
    /// <summary>Smaller icon — for use inside a list or a modal.</summary>
    [Parameter] public bool Small { get; set; }
    /// <summary>Larger title — for a whole-screen state.</summary>
    [Parameter] public bool Large { get; set; }
    [Parameter] public string? Class { get; set; }
    /// <summary>Optional call to action under the text.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is joined onto the base class as it stands, so a null Class leaves just "pos-empty
        // " with a trailing space.
        builder.AddAttribute(1, "class", "pos-empty " + Class);

        builder.OpenElement(2, "div");
        // A flag that is off adds an empty string, so the class list can carry extra spaces, which
        // the browser ignores.
        builder.AddAttribute(3, "class", "pos-empty__icon " + (Muted ? "pos-empty__icon--muted" : "") + " " + (Small ? "pos-empty__icon--sm" : ""));
        builder.OpenComponent<PosIcon>(4);
        builder.AddComponentParameter(5, "Name", Icon);
        // The icon is 20 when Small is set and 28 otherwise.
        builder.AddComponentParameter(6, "Size", Small ? 20 : 28);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pos-empty__title " + (Large ? "pos-empty__title--lg" : ""));
        builder.AddContent(9, Title);
        builder.CloseElement();

        // A null or empty Text renders no text element at all, not an empty div.
        if (!string.IsNullOrEmpty(Text))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "pos-empty__text");
            builder.AddContent(12, Text);
            builder.CloseElement();
        }

        // Child content is placed in its own wrapper with top spacing so the call to action sits
        // apart from the text.
        if (ChildContent != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "mt-4");
            builder.AddContent(15, ChildContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
