/*
 * Draws a div marked busy that holds Rows skeleton bars, each 40px high with a bottom margin.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace belvaTo.Admin.Shared.Shared.Components.Common;

/// <summary>Placeholder rows shown while a table or form loads.</summary>
public class DataTableSkeleton : ComponentBase
{
    [Parameter] public int Rows { get; set; } = 5;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-2");
        builder.AddAttribute(2, "aria-busy", "true");
        // Every bar reuses sequence numbers 3 to 5, as Blazor expects for content built in a loop;
        // zero or negative Rows leaves the div empty.
        for (var i = 0; i < Rows; i++)
        {
            builder.OpenComponent<MudSkeleton>(3);
            builder.AddComponentParameter(4, "Height", "40px");
            builder.AddComponentParameter(5, "Class", "mb-2");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
