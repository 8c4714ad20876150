using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;

namespace belvaTo.Admin.Shared.Features.LiveTills.Pages;

/// <summary>
/// Owner ▸ Live tills. Two parts that only tell the truth together:
/// • WHO — <c>StaffPerformance</c> for today: every cashier with sales rung on a till today, so
///   someone is never mistaken for idle while selling. This page tops itself up every 60s while open.
/// • HOW — the till the cashier is standing at right now, from <c>GetTillCarts</c>, which the
///   tills push by SignalR live. A paid cart is followed by a refresh of today's totals.
/// </summary>
[Route("/admin/live-tills")]
public partial class LiveTillsPage : ComponentBase, IDisposable
{
    private const string ScreenIcon = "<path d=\"M21 3H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h5v1c0 .55.45 1 1 1h6c.55 0 1-.45 1-1v-1h5c1.1 0 1.99-.9 1.99-2L23 5c0-1.1-.9-2-2-2zm-1 14H4c-.55 0-1-.45-1-1V6c0-.55.45-1 1-1h16c.55 0 1 .45 1 1v10c0 .55-.45 1-1 1z\"/>";
    private const string CloudOffIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.28.35-5.76 3.34-5.29 6.79C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";
    private const string WalletIcon = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string BasketIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22 9h-4.79l-4.39-6.57c-.4-.59-1.27-.59-1.66 0L6.77 9H2c-.55 0-1 .45-1 1 0 .09.01.18.04.27l2.54 9.27c.23.84 1 1.46 1.92 1.46h13c.92 0 1.69-.62 1.93-1.46l2.54-9.27L23 10c0-.55-.45-1-1-1zM11.99 4.79L14.8 9H9.18l2.81-4.21zM12 17c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string ChevronRightIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z\"/>";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IReportsApi Reports { get; set; } = default!;
    [Inject] private AdminHubService Hub { get; set; } = default!;

    private readonly Dictionary<string, TillCartSnapshotDto> _tills = new();
    private bool _closed;

    private StaffLeaderboardDto? _today;
    private DateTime? _statsAt;
    private bool _loaded;

    private System.Threading.Timer? _timer;
    private CancellationTokenSource? _debounce;

    private List<StaffLeaderRowDto> Staff => _today?.Staff ?? new List<StaffLeaderRowDto>();

    // A till that is selling right now = live over SignalR in the last 45 minutes (0.75h), OR the
    // cashier that worked it sold in that time (its screen dropped). Counting them from the sales
    // side keeps the number honest when a till's socket is down.
    private int LiveCount => _tills.Count(t => DateTime.UtcNow - t.Value.UpdatedAt < TimeSpan.FromHours(0.75)
                                               || Staff.Any(s => s.StaffId == t.Key && SoldLately(s)))
                             + SellingNotLive.Count();

    /// <summary>The cashier's last sale was in the last 45 minutes (0.75h).</summary>
    private static bool SoldLately(StaffLeaderRowDto s) =>
        s.LastSaleAt.HasValue && DateTime.UtcNow - s.LastSaleAt.Value.ToUniversalTime() < TimeSpan.FromHours(0.75);

    /// <summary>
    /// Cashiers whose StaffId has no live till entry but who sold in the last 45 minutes (0.75h).
    /// Staff ids are matched against till ids, so a till's key is its cashier's id.
    /// </summary>
    private IEnumerable<StaffLeaderRowDto> SellingNotLive =>
        Staff.Where(s => !_tills.ContainsKey(s.StaffId) && SoldLately(s));

    /// <summary>
    /// Zero transactions gives 0 rather than a division by zero; rounded to cents, e.g. 1234.50
    /// over 7 sales gives 176.36.
    /// </summary>
    private decimal AvgBasket => _today is { TotalTransactions: > 0 }
        ? Math.Round(_today.TotalRevenue / _today.TotalTransactions, 2) : 0m;

    protected override async Task OnInitializedAsync()
    {
        // Offline there are no live tills to show, so say so instead.
        if (!AppState.IsOnline) { _loaded = true; return; }

        Hub.OnTillCart += OnTill;
        Hub.OnReconnected += OnHubBack;
        Hub.OnNewTransaction += OnSaleSaved;
        await Hub.EnsureStartedAsync();

        await PullTillsAsync();
        await LoadTodayAsync();
        _loaded = true;

        // Dispose can run while the first loads are awaited; starting the timer after that would
        // leave it running with nothing to dispose it.
        if (_closed) return;

        // Top up from the server if any push is missed: carts and sales every minute.
        _timer = new System.Threading.Timer(_ => _ = InvokeAsync(async () =>
        {
            // Held for the whole refresh so these minute-by-minute reads are marked as background
            // work.
            using var _lease = belvaTo.Shared.Infrastructure.Http.ClientApp.Background();
            await PullTillsAsync();
            await LoadTodayAsync();
            StateHasChanged();
        }), null, dueTime: TimeSpan.FromSeconds(60), period: TimeSpan.FromSeconds(60));
    }

    private async Task PullTillsAsync()
    {
        // Merges rather than replaces: a cart already pushed live over SignalR is kept unless the
        // pulled copy is at least as new, so a slower server read never rolls a till back. Tills
        // missing from the pull stay in the dictionary.
        foreach (var t in await Hub.GetTillCartsAsync())
            if (!_tills.TryGetValue(t.TillId, out var cur) || t.UpdatedAt >= cur.UpdatedAt)
                _tills[t.TillId] = t;
    }

    /// <summary>A sale was saved, somewhere. Wait a moment for the totals to include it before
    /// re-reading them, so a burst of sales leads to a single read.</summary>
    private void OnSaleSaved() => InvokeAsync(() =>
    {
        // Each new sale cancels the pending read and restarts the 1.5s wait: five sales 300ms
        // apart give a single read 1.5s after the fifth.
        _debounce?.Cancel();
        _debounce = new CancellationTokenSource();
        var ct = _debounce.Token;
        _ = Task.Delay(1500, ct).ContinueWith(async _ =>
        {
            // Cancel also faults the delay, and the continuation still runs, so this check is what
            // stops a superseded or disposed wait from reloading.
            if (ct.IsCancellationRequested) return;
            await InvokeAsync(async () => { await LoadTodayAsync(); StateHasChanged(); });
        }, TaskScheduler.Default);
    });

    /// <summary>Came back from a dropped connection: any cart event that was missed is caught up.</summary>
    private void OnHubBack() => InvokeAsync(async () => { await PullTillsAsync(); StateHasChanged(); });

    private async Task LoadTodayAsync()
    {
        // No shop in the session means no report to ask for; the page stays on its last figures.
        if (string.IsNullOrEmpty(Session.ShopId)) return;
        try
        {
            // Today starts at the shop day's start from ShopDay, not at UTC midnight.
            var start = ShopDay.StartUtc();
            // The end is one minute ahead of now so a sale stamped by a till whose clock runs
            // slightly fast is still inside the window.
            var r = await Reports.GetStaffPerformanceAsync(Session.ShopId, start, DateTime.UtcNow.AddMinutes(1));
            // A failed or empty reply leaves the last good figures and their timestamp on screen
            // rather than blanking them.
            if (r.Success && r.Data is not null) { _today = r.Data; _statsAt = DateTime.UtcNow; }
        }
        catch { /* keep what we have */ }
    }

    private void OnTill(TillCartSnapshotDto s) => InvokeAsync(() =>
    {
        // The pushed cart replaces the stored one unconditionally, since it is taken as the newest
        // state.
        _tills[s.TillId] = s;
        StateHasChanged();

        // A paid cart is followed by its sale arriving over SignalR. Wait for that sale to be
        // counted before believing the totals.
        if (s.State == "paid")
        {
            // This shares _debounce with OnSaleSaved, so a paid cart and its sale arriving close
            // together cancel each other's pending read and end in one reload, about 2s after the
            // last of them.
            _debounce?.Cancel();
            _debounce = new CancellationTokenSource();
            var ct = _debounce.Token;
            _ = Task.Delay(2000, ct).ContinueWith(async _ =>
            {
                if (ct.IsCancellationRequested) return;
                await InvokeAsync(async () => { await LoadTodayAsync(); StateHasChanged(); });
            }, TaskScheduler.Default);
        }
    });

    private void Open(string tillId) => Nav.NavigateTo($"/admin/live-tills/{tillId}/screen");

    /// <summary>
    /// Adds "s" for every count but 1, so 0 reads "0 refunds".
    /// </summary>
    private static string Plural(int n, string w) => $"{n} {w}{(n == 1 ? "" : "s")}";

    private static string Ago(DateTime utc)
    {
        var t = DateTime.UtcNow - utc;
        // Under 5s reads "just now", under a minute in seconds, under an hour in minutes, and
        // beyond that as the local clock time, e.g. "14:05".
        if (t.TotalSeconds < 5) return "just now";
        if (t.TotalMinutes < 1) return $"{(int)t.TotalSeconds}s ago";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes} min ago";
        return utc.ToLocalTime().ToString("HH:mm");
    }

    public void Dispose()
    {
        _closed = true;
        Hub.OnTillCart -= OnTill;
        Hub.OnReconnected -= OnHubBack;
        Hub.OnNewTransaction -= OnSaleSaved;
        _timer?.Dispose();
        _debounce?.Cancel();
    }
}
