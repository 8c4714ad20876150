/*
 * Lists hire bookings for the session's shop, filtered by a status choice and the search text.
 * LoadAsync replaces the list with a fresh first page, MoreAsync appends the next page, and
 * SetFilter changes the status and then reloads.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;

namespace belvaTo.Admin.Shared.Features.Hire.Pages;

public partial class HireBookingsPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    /// <summary>
    /// Falls back to an empty string when the session has no shop id.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";

    private List<HireBookingDto> _items = new();
    private long _total;
    private bool _loading;
    private string _error;

    /// <summary>
    /// "all" is sent as a null status; every other value, including "open", is passed through
    /// unchanged.
    /// </summary>
    private string _filter = "open";
    private string _search = "";
    private static readonly (string Value, string Label)[] Filters =
    {
        ("open", "Active"), ("Booked", "Booked"), ("Out", "Out"),
        ("Returned", "Back, owing"), ("Closed", "Closed"),
        ("Cancelled", "Cancelled"), ("all", "All"),
    };

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        // Re-renders so the loading state shows before the request is awaited.
        StateHasChanged();
        var res = await Hire.GetBookingsAsync(ShopId,
            status: _filter == "all" ? null : _filter, search: _search);
        _loading = false;
        // On failure the previous items stay and only the error is shown.
        if (res.Ok && res.Data != null) { _items = res.Data.Items; _total = res.Data.Total; }
        else _error = res.Error;
    }

    private async Task MoreAsync()
    {
        _loading = true;
        var res = await Hire.GetBookingsAsync(ShopId,
            status: _filter == "all" ? null : _filter, search: _search, skip: _items.Count);
        _loading = false;
        // A failed response leaves the list unchanged and sets no error.
        if (res.Ok && res.Data != null) { _items.AddRange(res.Data.Items); _total = res.Data.Total; }
    }

    private async Task SetFilter(string f)
    {
        _filter = f;
        await LoadAsync();
    }
}
