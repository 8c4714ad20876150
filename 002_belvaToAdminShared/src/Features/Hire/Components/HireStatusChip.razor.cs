using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Components;

/// <summary>A booking's or an asset's status as a coloured chip; money owing shows in red.</summary>
public partial class HireStatusChip : ComponentBase
{
    /// <summary>A booking's (Booked, Out, Returned, Closed, Cancelled) or an asset's (Available, Out, Workshop, Placed, RentToOwn) status.</summary>
    [Parameter, EditorRequired] public string Status { get; set; } = "";
    /// <summary>The text to show instead of the status's own label.</summary>
    [Parameter] public string? Text { get; set; }
    [Parameter] public bool Owing { get; set; }

    private string Label => Status switch
    {
        "Returned" => "Back",
        "Placed" => "At a venue",
        "RentToOwn" => "Rent-to-own",
        _ => Status,
    };

    private Color Colour => Owing ? Color.Error : Status switch
    {
        "Available" or "Closed" => Color.Success,
        "Booked" => Color.Info,
        "Out" or "Placed" or "RentToOwn" => Color.Primary,
        "Returned" or "Workshop" => Color.Warning,
        "Cancelled" => Color.Default,
        _ => Color.Default,
    };
}
