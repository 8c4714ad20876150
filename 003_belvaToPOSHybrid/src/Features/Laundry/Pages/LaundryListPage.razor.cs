/*
 * Lists a shop's laundry orders with today's summary counts, filtered by a status tab and a
 * debounced text search. Every filter change, search or clear goes through LoadAsync, which
 * fetches the orders and summary together and stores them in the fields that the markup renders.
 * AppState change events trigger a re-render, and Dispose removes that handler.
 */
using Microsoft.AspNetCore.Components;
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Features.Laundry.Pages;

public partial class LaundryListPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Falls back to an empty string when the session has no shop, so the service calls never
    /// receive null.
    /// </summary>
    private string ShopId => Session.ShopId ?? "";

    private List<LaundryOrderDto> _orders = new();
    private LaundrySummaryDto? _sum;
    private bool _loading;
    private string? _error;
    private string _filter = "open";
    private string _search = "";
    private CancellationTokenSource? _debounce;

    private static readonly (string Key, string Label)[] Filters =
    [
        ("open", "Active"), ("Ready", "Ready"), ("overdue", "Overdue"), ("Collected", "Collected"), ("all", "All"),
    ];

    protected override async Task OnInitializedAsync()
    {
        AppState.OnChange += Refresh;
        await LoadAsync();
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, since OnChange may fire
    /// from another thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        AppState.OnChange -= Refresh;
        _debounce?.Cancel();
    }

    /// <summary>
    /// Maps an order status to a pill CSS class, and any status not listed gets the info style.
    /// </summary>
    private static string Pill(LaundryOrderDto o) => o.Status switch
    {
        "Ready" => "pos-pill--success",
        "Collected" => "pos-pill--neutral",
        "Cancelled" => "pos-pill--danger",
        "Received" or "Tagged" => "pos-pill--warning",
        _ => "pos-pill--info",
    };

    private async Task LoadAsync()
    {
        // When offline it returns before touching any field, so the last loaded list and summary
        // stay on screen.
        if (!AppState.IsOnline) return;
        _loading = true;
        _error = null;
        var today = DateOnly.FromDateTime(DateTime.Now);

        // Parallel so the headline counts appear at the same time as the
        // list instead of a beat later.
        var sumTask = Laundry.GetSummaryAsync(ShopId, today, today);
        // With filter "open" and search "ann", the status passed is null, so all statuses are
        // searched. With "Ready" and "ann", the status stays "Ready".
        var r = _filter switch
        {
            "overdue" => await Laundry.GetOrdersAsync(ShopId, take: 50, overdueOnly: true, search: _search),
            "all" => await Laundry.GetOrdersAsync(ShopId, take: 50, search: _search),
            // "Active" (open) and a free-text search are different queries:
            // searching by name must find Ready and Collected orders too.
            _ => await Laundry.GetOrdersAsync(ShopId, _search.Length > 0 && _filter == "open" ? null : _filter,
                _search, take: 50),
        };
        var sr = await sumTask;

        _loading = false;
        // On failure the previous orders remain and only _error is set. A failed summary keeps the
        // old _sum without raising an error.
        if (r.Ok) _orders = r.Data?.Items ?? new();
        else _error = r.Error;
        if (sr.Ok) _sum = sr.Data;
    }

    private async Task SetFilter(string f)
    {
        _filter = f;
        await LoadAsync();
    }

    // Debounced: every keystroke used to be a round trip and could reorder
    // responses from earlier, longer-running queries.
    private async Task OnSearch(ChangeEventArgs e)
    {
        _search = e.Value?.ToString()?.Trim() ?? "";
        _debounce?.Cancel();
        _debounce = new CancellationTokenSource();
        var token = _debounce.Token;
        // A newer keystroke cancels this delay, so only the last input within 300 ms reaches
        // LoadAsync.
        try { await Task.Delay(300, token); } catch { return; }
        await LoadAsync();
    }

    private async Task ClearAsync()
    {
        _search = "";
        await LoadAsync();
    }
}
