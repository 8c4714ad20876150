using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Components.Common;

/// <summary>
/// Placeholder shaped like a table, shown while a list loads: one line per row, in MudBlazor's
/// skeleton.
/// </summary>
public class DataTableSkeleton : ComponentBase
{
    /// <summary>How many rows the placeholder shows.</summary>
    [Parameter] public int Rows { get; set; } = 5;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "aria-busy", "true");
        // Sequence numbers name a source position, so repeating 2 to 4 inside the loop is correct.
        for (var i = 0; i < Rows; i++)
        {
            builder.OpenComponent<MudSkeleton>(2);
            builder.AddComponentParameter(3, "Height", "36px");
            builder.AddComponentParameter(4, "Class", "mb-2");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
