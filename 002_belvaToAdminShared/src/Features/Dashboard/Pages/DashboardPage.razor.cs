/*
 * Drives a sales dashboard: it loads a summary, the top five products and recent transactions for
 * the selected range (today, last 7 days or last 30 days), then draws a sales chart through a JS
 * function. A load runs on start, on a range change, every 60 seconds from a timer, and about 1.5s
 * after a burst of hub sale events; the _refreshing flag drops any load that starts while another
 * is running. LoadAsync sets _chartPending, and OnAfterRenderAsync uses it to draw the chart only
 * after the cards have rendered. DisposeAsync unhooks the hub events, stops the timer and the
 * debounce, and removes the chart.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using belvaTo.Admin.Shared.Features.Dashboard.Components;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.Admin.Shared.Features.Dashboard.Pages;

public partial class DashboardPage : ComponentBase, IAsyncDisposable
{
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] AdminHubService Hub { get; set; } = default!;
    [Inject] INetworkGuardService NetworkGuard { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] UserSession Session { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] ITransactionApi TxApi { get; set; } = default!;
    [Inject] IDashboardService DashboardService { get; set; } = default!;

    /// <summary>
    /// Set by DisposeAsync; OnInitializedAsync checks it after its awaits so a page left mid-load
    /// never creates a timer that nothing would dispose.
    /// </summary>
    private bool _closed;
    private bool _loading = true;
    /// <summary>
    /// Expected values are "today", "week" and "month"; anything else falls through to the today
    /// branches in every switch below.
    /// </summary>
    private string _range = "today";

    /// <summary>
    /// These stay null until the first load; _recentTx also becomes null when the transaction fetch
    /// fails.
    /// </summary>
    private DashboardSummaryDto? _data;
    private List<TransactionDto>? _recentTx;
    private List<TopProductDto>? _topProducts;
    private DateTime? _lastUpdated;

    // Draw after the next render so the #salesChart div actually exists.
    private bool _chartPending;

    // Auto-refresh: a 60s poll plus live refreshes when the hub reports a new sale.
    private System.Threading.Timer? _poll;
    /// <summary>
    /// Replaced on every sale event after the previous one is cancelled, so only the newest pending
    /// delay can trigger a refresh.
    /// </summary>
    private CancellationTokenSource? _liveDebounce;
    private bool _refreshing;

    private string _dateLabel => _range switch
    {
        "week"  => $"{DateTime.Today.AddDays(-6):d MMM} – {DateTime.Today:d MMM yyyy}",
        "month" => $"{DateTime.Today.AddDays(-29):d MMM} – {DateTime.Today:d MMM yyyy}",
        _       => $"Today · {DateTime.Today:d MMM yyyy}"
    };

    private string _vsLabel => _range switch
    {
        "week"  => "vs prev 7 days",
        "month" => "vs prev 30 days",
        _       => "vs yesterday"
    };

    protected override async Task OnInitializedAsync()
    {
        Hub.OnNewTransaction += OnLiveTransaction;
        Hub.OnInsightUpdated += OnInsightUpdated;
        // The first load is neither forced nor quiet, so the service cache may answer it and the
        // loading state is shown.
        await LoadAsync();
        // Join the realtime hub so cashier sales show up here without a refresh.
        try { await Hub.EnsureStartedAsync(); } catch { /* live updates are best-effort; the poll covers it */ }
        // DisposeAsync may already have run during the awaits above; a timer created now would
        // keep firing on a dead page.
        if (_closed) return;
        // The timer callback runs off the render thread, so InvokeAsync marshals the quiet, forced
        // reload back onto the component. The first tick comes after 60s, then every 60s.
        _poll = new System.Threading.Timer(_ =>
            _ = InvokeAsync(async () => { using (belvaTo.Shared.Infrastructure.Http.ClientApp.Background()) await LoadAsync(force: true, quiet: true); }),
            null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    private async Task LoadAsync(bool force = false, bool quiet = false)
    {
        // The cache is cleared before the session and overlap checks, so a forced call that gets
        // skipped still clears it.
        if (force) DashboardService.InvalidateCache();
        // Without a shop or an authenticated session, nothing is fetched and the current state is
        // left as is.
        if (string.IsNullOrEmpty(Session.ShopId) || !Session.IsAuthenticated) return;
        // One refresh at a time — manual + poll + live push can overlap.
        if (_refreshing) return;
        _refreshing = true;
        // A background refresh swaps the data in place instead of blanking the
        // page behind the skeleton.
        if (!quiet) { _loading = true; StateHasChanged(); }

        var (from, to) = GetDateRange();

        // All three requests start before any await, so they run concurrently against the same
        // from/to window.
        var t1 = DashboardService.GetSummaryAsync(from, to);
        var t2 = DashboardService.GetTopProductsAsync(from, to, 5);
        var t5 = SafeGetTransactionsAsync(from, to);
        try
        {
            // If the summary or top-products call throws, WhenAll rethrows. The finally block
            // still clears both flags, the old data is kept, and the chart step below is skipped.
            // The transactions task never faults because it catches its own errors.
            await Task.WhenAll(t1, t2, t5);

            _data        = t1.Result;
            _topProducts = t2.Result;
            _recentTx    = t5.Result;

            _lastUpdated = DateTime.UtcNow;
        }
        finally
        {
            _loading = false;
            _refreshing = false;
        }

        // Let the skeleton→cards swap paint before drawing the chart.
        _chartPending = true;
        // This render is followed by OnAfterRenderAsync, which sees _chartPending and draws once
        // the #salesChart div exists.
        StateHasChanged();
    }

    private async Task RenderChartAsync()
    {
        // Give the browser a beat to paint the cards before charting.
        await Task.Delay(50);
        try
        {
            // The window is recomputed here, so the chart's end is the moment it is drawn, not the
            // moment of the last load.
            var (from, to) = GetDateRange();
            var labels = new List<string>();
            var values = new List<double>();

            // Rolling windows (last 7 / 30 days) get a point for every day —
            // zero where there were no sales.
            var byDay = _data?.DailyRevenue?.ToDictionary(d => d.Date.Date, d => (double)d.Revenue)
                        ?? new Dictionary<DateTime, double>();

            // Today's chart is built from the fetched transactions (at most 500), not
            // DailyRevenue. Voided sales are skipped, only today's local-date sales count, and
            // each sale adds its total minus refunds, floored at zero.
            if (_range == "today")
            {
                // x-axis = hours from 08:00 (or the first sale, if earlier) to now
                var byHour = (_recentTx ?? new List<TransactionDto>())
                    .Where(t => t.Status != "Voided" && t.TransactionDate.ToLocalTime().Date == DateTime.Today)
                    .GroupBy(t => t.TransactionDate.ToLocalTime().Hour)
                    .ToDictionary(g => g.Key, g => (double)g.Sum(t => Math.Max(0, t.TotalAmount - t.RefundedAmount)));   // net of refunds
                // Sales at 06:00 and 10:00 give min(6, 8) = 6. With no sales, DefaultIfEmpty gives
                // 8. Sales only at 14:00 still give 8. Before 08:00 with no sales, both loops are
                // empty and empty arrays are charted.
                int startHour = Math.Min(byHour.Keys.DefaultIfEmpty(8).Min(), 8);
                for (int h = startHour; h <= DateTime.Now.Hour; h++)
                    labels.Add($"{h:00}:00");
                for (int h = startHour; h <= DateTime.Now.Hour; h++)
                    values.Add(byHour.GetValueOrDefault(h));
            }
            else
            {
                // One point per calendar day from from.Date to to.Date inclusive. Days with no
                // DailyRevenue entry plot as 0. A duplicate date in DailyRevenue makes
                // ToDictionary throw, which the catch below absorbs.
                for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
                {
                    var v = byDay.TryGetValue(d, out var r) ? r : 0;
                    labels.Add(d.ToString("MMM d"));
                    values.Add(v);
                }
            }

            // The call passes the element id, matching label and value arrays, and the currency
            // symbol.
            await JS.InvokeVoidAsync("renderSalesChart", "salesChart", labels.ToArray(), values.ToArray(), belvaTo.Shared.Infrastructure.State.Money.Symbol);
        }
        catch (Exception ex)
        {
            // Log why and leave the card blank.
            Console.WriteLine($"[Dashboard] Chart render failed: {ex.Message}");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_chartPending)
        {
            // The flag is cleared before awaiting, so a render during the 50ms delay inside
            // RenderChartAsync cannot start a second draw.
            _chartPending = false;
            await RenderChartAsync();
        }
    }

    private async Task SetRangeAsync(string range)
    {
        // Re-clicking the current range does nothing; any change forces a fresh, visible load.
        if (_range == range) return;
        _range = range;
        await LoadAsync(force: true);
    }

    /// <summary>
    /// Each window ends at the current UTC time. The start comes from ShopDay.StartUtc with 0, 6 or
    /// 29 days back, so week and month include today.
    /// </summary>
    private (DateTime from, DateTime to) GetDateRange()
    {
        // Day-aligned rolling windows: "Today" covers since the shop's start
        // of day.
        return _range switch
        {
            "week"  => (belvaTo.Shared.Infrastructure.State.ShopDay.StartUtc(6), DateTime.UtcNow),
            "month" => (belvaTo.Shared.Infrastructure.State.ShopDay.StartUtc(29), DateTime.UtcNow),
            _       => (belvaTo.Shared.Infrastructure.State.ShopDay.StartUtc(0), DateTime.UtcNow)
        };
    }

    private async Task<List<TransactionDto>?> SafeGetTransactionsAsync(DateTime from, DateTime to)
    {
        try
        {
            // Today needs up to 500 rows to fill the hourly chart. The other ranges only show a
            // short recent list, so 5 rows are enough.
            var r = await TxApi.GetByShopAsync(Session.ShopId!, from: from, to: to, status: null, paymentMethod: null, page: 1, pageSize: _range == "today" ? 500 : 5);
            return r?.Data?.Items?.ToList();   // null on failure, so the page doesn't claim "no data"
        }
        catch (Exception ex) { Console.WriteLine($"[Dashboard] Transactions failed: {ex.Message}"); return null; }
    }

    // On a sale event just refresh the dashboard, debounced so a burst of
    // sales refreshes ~1.5s after the last one.
    private void OnLiveTransaction()
    {
        // With sales at 0s, 1s and 2s, the first two delays are cancelled and one refresh runs at
        // about 3.5s.
        _liveDebounce?.Cancel();
        _liveDebounce = new CancellationTokenSource();
        var ct = _liveDebounce.Token;
        _ = Task.Delay(1500, ct).ContinueWith(t =>
        {
            // ContinueWith also runs when the delay is cancelled, so this check is what actually
            // drops superseded events.
            if (!ct.IsCancellationRequested)
                _ = InvokeAsync(() => LoadAsync(force: true, quiet: true));
        }, TaskScheduler.Default);
    }

    // Re-render when the hub reports an insight update.
    private void OnInsightUpdated() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The match ignores case. A null method yields null from m?.ToLower() and gets the secondary
    /// text colour.
    /// </summary>
    private static string GetPaymentColor(string m) => m?.ToLower() switch
    {
        "cash" => "var(--mud-palette-success)",
        "card" => "var(--mud-palette-info)",
        "mobile money" => "var(--mud-palette-tertiary)",
        "eft" => "var(--mud-palette-warning)",
        "snapscan" => "var(--mud-palette-secondary)",
        "zapper" => "var(--mud-palette-primary)",
        _ => "var(--mud-palette-text-secondary)"
    };

    // Soft, theme-aware payment-method badge colour (tinted, not a loud fill).
    private static string PaymentStyle(string m)
    {
        var c = GetPaymentColor(m);
        // The badge background mixes the method colour at 14% with transparent, and the text uses
        // the full colour.
        return $"background:color-mix(in srgb, {c} 14%, transparent);color:{c}";
    }

    private static string Money(decimal v) => belvaTo.Shared.Infrastructure.State.Money.F(v, 2);
    /// <summary>
    /// Returns inner SVG markup keyed by the same lowercased name. Snapscan, zapper and unknown
    /// methods all get the default icon.
    /// </summary>
    private static string GetPaymentIcon(string m) => m?.ToLower() switch {
        "cash"        => "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>",
        "card"        => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V6h16v2z\"/>",
        "mobile money"=> "<path d=\"M16 1H8C6.34 1 5 2.34 5 4v16c0 1.66 1.34 3 3 3h8c1.66 0 3-1.34 3-3V4c0-1.66-1.34-3-3-3zm-2.5 20h-3c-.28 0-.5-.22-.5-.5s.22-.5.5-.5h3c.28 0 .5.22.5.5s-.22.5-.5.5zm3.5-3H7V4h10v14z\"/>",
        "eft"         => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 11.5v4c0 .83.67 1.5 1.5 1.5S7 16.33 7 15.5v-4c0-.83-.67-1.5-1.5-1.5S4 10.67 4 11.5zm6 0v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM3.5 22h16c.83 0 1.5-.67 1.5-1.5s-.67-1.5-1.5-1.5h-16c-.83 0-1.5.67-1.5 1.5S2.67 22 3.5 22zM16 11.5v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM10.57 1.49l-7.9 4.16c-.41.21-.67.64-.67 1.1C2 7.44 2.56 8 3.25 8h16.51C20.44 8 21 7.44 21 6.75c0-.46-.26-.89-.67-1.1l-7.9-4.16c-.58-.31-1.28-.31-1.86 0z\"/>",
        _             => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V7c0-.55.45-1 1-1h14c.55 0 1 .45 1 1v1z\"/>"
    };

    /// <summary>
    /// With the "0.#" format and a Unicode minus sign: 12.34 gives "+12.3%", -5 gives "−5%", 0
    /// gives "+0%", and 1500 gives "+999%+".
    /// </summary>
    private static string Pct(decimal g) =>
        // Cap absurd growth figures (e.g. against a near-zero base).
        Math.Abs(g) > 999 ? (g > 0 ? "+999%+" : "−999%+") : $"{(g >= 0 ? "+" : "−")}{Math.Abs(g):0.#}%";

    private static string StatusLabel(string s) => s switch
    {
        "PartialRefund" => "Part refunded",
        "Voided" => "Voided",
        _ => s ?? ""
    };

    /// <summary>
    /// Voided, null and any unlisted status all get "status-pend".
    /// </summary>
    private static string GetStatusClass(string s) => s switch {
        "Completed"     => "status-ok",
        "Refunded"      => "status-ref",
        "PartialRefund" => "status-ref",
        _               => "status-pend"
    };

    public async ValueTask DisposeAsync()
    {
        _closed = true;
        // Unhooking first stops late hub events from scheduling loads on the disposed page.
        Hub.OnNewTransaction -= OnLiveTransaction;
        Hub.OnInsightUpdated -= OnInsightUpdated;
        _poll?.Dispose();
        _liveDebounce?.Cancel();
        // ContinueWith absorbs any failure from the JS call, for example when the circuit is
        // already gone, so disposal does not throw.
        await JS.InvokeVoidAsync("destroyChart").AsTask().ContinueWith(_ => { });
    }
}
