/*
 * An autocomplete address field: typed text goes up through ValueChanged, searches go to the hire
 * service for the session's shop, and a picked place sets the text to its address before OnFound
 * reports the place.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;

namespace belvaTo.Admin.Shared.Features.Hire.Components;

/// <summary>An address box that offers the places the server knows as the text is typed.</summary>
public partial class AddressSearch : ComponentBase
{
    [Inject] private IHireService Hire { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;

    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    /// <summary>A place was picked from the list: its address and where it is.</summary>
    [Parameter] public EventCallback<PlaceFoundDto> OnFound { get; set; }
    [Parameter] public string Label { get; set; } = "Address";
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Class { get; set; }

    private async Task<IEnumerable<PlaceFoundDto>> SearchAsync(string text, CancellationToken _)
    {
        // Fewer than two characters after trimming return nothing without a server call, so " a "
        // searches nothing.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 2) return [];
        var r = await Hire.FindPlacesAsync(Session.ShopId ?? "", text.Trim());
        // A reply without data gives an empty list, not null.
        return r.Data ?? [];
    }

    private async Task TextChangedAsync(string text)
    {
        Value = text;
        await ValueChanged.InvokeAsync(text);
    }

    private async Task PickedAsync(PlaceFoundDto? place)
    {
        if (place is null) return;
        Value = place.Address;
        await ValueChanged.InvokeAsync(place.Address);
        // Raised after ValueChanged, so the parent already holds the address when it receives the
        // place.
        await OnFound.InvokeAsync(place);
    }
}
