/*
 * Code-behind for an orders page that lists live orders from the shared PosLiveState, filters them
 * by source or pending flag, and lets staff accept, reject or advance them. The active filter is
 * mirrored in the URL query, so OnParametersSet restores it on reload or navigation. Each action
 * marks the order busy, calls the WhatsApp order API or the SmartDine service depending on Source,
 * reports the outcome through Ui, then reloads the shared orders. The page subscribes to
 * Live.OnChange when initialised and unsubscribes in Dispose.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Features.Orders.Pages;

public partial class OrdersPage : IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private ISmartDineService SmartDine { get; set; } = default!;
    [Inject] private IWhatsAppOrderApi WhatsApp { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private PosLiveState Live { get; set; } = default!;

    /// <summary>
    /// Read from the "filter" query string; null or empty leaves the current filter unchanged.
    /// </summary>
    [SupplyParameterFromQuery(Name = "filter")] public string? FilterParam { get; set; }

    private string _filter = "all";
    /// <summary>
    /// Ids of orders with a call in flight; each action removes its id in finally, so a thrown call
    /// still clears it.
    /// </summary>
    private readonly HashSet<string> _busy = new();
    /// <summary>
    /// Order chosen for rejection, set by Reject and consumed by ConfirmReject.
    /// </summary>
    private LiveOrder? _rejecting;
    private string _rejectReason = "Items unavailable";

    /// <summary>
    /// Rebuilt on every read from the current orders, so chip counts follow each refresh.
    /// </summary>
    private List<Filter> Filters
    {
        get
        {
            var all = Live.Orders;
            var list = new List<Filter>
            {
                new("all", "All", all.Count),
                new("whatsapp", "WhatsApp", all.Count(x => x.Source == "WhatsApp")),
                new("smartdine", "SmartDine", all.Count(x => x.Source == "SmartDine")),
            };
            // Any other source gets its own chip with a lowercased id, e.g. "UberEats" becomes
            // "ubereats", which Filtered's default branch matches case-insensitively.
            foreach (var src in all.Select(x => x.Source).Distinct().Where(s => s is not "WhatsApp" and not "SmartDine"))
                list.Add(new Filter(src.ToLowerInvariant(), src, all.Count(x => x.Source == src)));
            list.Add(new Filter("pending", "Pending", all.Count(x => x.IsNew)));
            return list;
        }
    }

    /// <summary>
    /// "all" returns the shared list itself rather than a copy.
    /// </summary>
    private List<LiveOrder> Filtered => _filter switch
    {
        "whatsapp" => Live.Orders.Where(o => o.Source == "WhatsApp").ToList(),
        "smartdine" => Live.Orders.Where(o => o.Source == "SmartDine").ToList(),
        "pending" => Live.Orders.Where(o => o.IsNew).ToList(),
        "all" => Live.Orders,
        _ => Live.Orders.Where(o => o.Source.Equals(_filter, StringComparison.OrdinalIgnoreCase)).ToList(),
    };

    protected override async Task OnInitializedAsync()
    {
        Live.OnChange += Refresh;
        await Live.RefreshOrdersAsync();
    }

    protected override void OnParametersSet()
    {
        if (!string.IsNullOrEmpty(FilterParam)) _filter = FilterParam!;
    }

    private void SetFilter(string id)
    {
        _filter = id;
        // replace: true swaps the history entry, so clicking chips does not stack back-button
        // entries.
        Nav.NavigateTo(id == "all" ? "/orders" : $"/orders?filter={id}", replace: true);
    }

    private async Task Accept(LiveOrder o)
    {
        _busy.Add(o.Id);
        try
        {
            if (o.Source == "WhatsApp")
            {
                // A missing shop id is sent as an empty string, and a null response counts as
                // failure.
                var ok = (await WhatsApp.ConfirmOrderAsync(Session.ShopId ?? "", o.Id))?.Success ?? false;
                if (ok) Ui.Success($"{o.Number} accepted — tab created"); else Ui.Error("Could not accept the order. Check the connection and try again.");
            }
            else if (o.Source == "SmartDine")
            {
                // Sources other than WhatsApp and SmartDine skip both branches and only trigger
                // the reload below.
                var (_, err) = await SmartDine.UpdateStatusAsync(o.Id, "Accepted");
                if (err is null) Ui.Success($"{o.Number} accepted"); else Ui.Error(err);
            }
            // Runs on failure too, so the list reflects the server's actual state.
            await Live.RefreshOrdersAsync();
        }
        finally { _busy.Remove(o.Id); }
    }

    private void Reject(LiveOrder o) { _rejecting = o; _rejectReason = "Items unavailable"; }

    private async Task ConfirmReject()
    {
        // Requires Reject to have set _rejecting first; clearing it before any await drops the
        // pending rejection straight away.
        var o = _rejecting!; _rejecting = null;
        _busy.Add(o.Id);
        try
        {
            if (o.Source == "WhatsApp")
            {
                var ok = (await WhatsApp.RejectOrderAsync(Session.ShopId ?? "", o.Id, new RejectOrderRequest(_rejectReason)))?.Success ?? false;
                if (ok) Ui.Warn($"{o.Number} rejected — customer notified"); else Ui.Error("Could not reject the order.");
            }
            else if (o.Source == "SmartDine")
            {
                var (_, err) = await SmartDine.UpdateStatusAsync(o.Id, "Cancelled", _rejectReason);
                if (err is null) Ui.Warn($"{o.Number} cancelled"); else Ui.Error(err);
            }
            await Live.RefreshOrdersAsync();
        }
        finally { _busy.Remove(o.Id); }
    }

    /// <summary>
    /// Any status not listed, including "Collected", maps to "Accepted".
    /// </summary>
    private static string NextStatus(string s) => s switch { "Accepted" => "Preparing", "Preparing" => "Ready", "Ready" => "Collected", _ => "Accepted" };
    private static string NextLabel(string s) => s switch { "Accepted" => "Start preparing", "Preparing" => "Mark ready", "Ready" => "Collected", _ => "Accept" };

    private async Task Advance(LiveOrder o)
    {
        _busy.Add(o.Id);
        try
        {
            // Always goes through SmartDine, whatever the order's Source.
            var (_, err) = await SmartDine.UpdateStatusAsync(o.Id, NextStatus(o.Status));
            if (err is not null) Ui.Error(err);
            await Live.RefreshOrdersAsync();
        }
        finally { _busy.Remove(o.Id); }
    }

    /// <summary>
    /// Sources without a case fall back to the generic "other" class and "inbox" icon.
    /// </summary>
    private static string SourceClass(string s) => s switch { "WhatsApp" => "pos-order__src--whatsapp", "UberEats" => "pos-order__src--uber", "MrD" => "pos-order__src--mrd", "SmartDine" => "pos-order__src--smartdine", _ => "pos-order__src--other" };
    private static string SourceIcon(string s) => s switch { "WhatsApp" => "message-circle", "UberEats" or "MrD" or "BoltFood" => "bike", "SmartDine" => "utensils", _ => "inbox" };
    private static string SessionClass(string s) => s switch { "Browsing" => "pos-pill--neutral", "Carting" => "pos-pill--warning", _ => "pos-pill--success" };

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing stops the shared state from calling back into this page after it is gone.
    /// </summary>
    public void Dispose() => Live.OnChange -= Refresh;
    private record Filter(string Id, string Label, int Count);
}
