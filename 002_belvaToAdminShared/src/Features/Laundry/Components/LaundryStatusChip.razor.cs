using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Laundry.Components;

/// <summary>The customer-facing stage as a coloured chip. Ready is the actionable one (success).</summary>
public partial class LaundryStatusChip : ComponentBase
{
    /// <summary>The stage to show — one of <see cref="LaundryStages"/>.</summary>
    [Parameter, EditorRequired] public string Status { get; set; } = "";

    /// <summary>Ready is the one the customer comes back to the shop for (success); collected is done (neutral).</summary>
    private Color Colour => Status switch
    {
        "Ready" => Color.Success,
        "Collected" => Color.Default,
        "Cancelled" => Color.Error,
        "Received" or "Tagged" => Color.Warning,
        _ => Color.Info,
    };
}
