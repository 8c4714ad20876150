/*
 * Renders a status string as a small text-variant MudChip whose colour follows the status.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.PurchaseOrders.Pages;

/// <summary>An order's status as a small coloured chip.</summary>
public class PurchaseOrderStatusChip : ComponentBase
{
    [Parameter] public string Status { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        // Unknown statuses, an empty one included, get the default colour; the match is exact and
        // case-sensitive.
        builder.AddComponentParameter(3, "Color", Status switch
        {
            "Received" => Color.Success,
            "PartiallyReceived" => Color.Info,
            "Sent" or "Acknowledged" => Color.Primary,
            "Cancelled" => Color.Error,
            _ => Color.Default,
        });
        // The label is the raw status, except PartiallyReceived, which shows as "Part received".
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(5, Status == "PartiallyReceived" ? "Part received" : Status)));
        builder.CloseComponent();
    }
}
