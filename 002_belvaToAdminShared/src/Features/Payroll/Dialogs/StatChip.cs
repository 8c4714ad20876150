/*
 * Renders a label-over-value metric tile as plain divs; Strong switches the border to the primary
 * palette colour and makes the value larger and heavier.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace belvaTo.Admin.Shared.Features.Payroll.Dialogs;

/// <summary>A small label/value metric tile.</summary>
public class StatChip : ComponentBase
{
    [Parameter] public bool Strong { get; set; }
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Value { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ix-metric");
        // When Strong is false, the style attribute is empty and adds no inline rule.
        builder.AddAttribute(2, "style", Strong ? "border-color:var(--mud-palette-primary)" : "");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "ix-metric-label");
        builder.AddContent(5, Label);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ix-metric-value");
        // Strong gives 1.35rem at weight 800, otherwise 1.05rem at 700, producing
        // "font-size:1.05rem;font-weight:700".
        builder.AddAttribute(9, "style", "font-size:" + (Strong ? "1.35rem" : "1.05rem") + ";font-weight:" + (Strong ? 800 : 700).ToString());
        builder.AddContent(10, Value);
        builder.CloseElement();

        builder.CloseElement();
    }
}
