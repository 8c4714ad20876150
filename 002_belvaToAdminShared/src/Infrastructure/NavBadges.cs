/*
 * Holds the counts shown as navigation badges and raises Changed whenever they are reloaded or
 * set. RefreshAsync runs several API and service calls in one fresh DI scope. Each call is wrapped
 * so that a failure leaves its badge at the last value. Unless forced, a full refresh runs at most
 * once per two minutes, and a call that overlaps a running refresh is skipped. Which password-help
 * counts load depends on the manager and platform-admin flags of the shared UserSession.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Infrastructure.Http;

namespace belvaTo.Admin.Shared.Infrastructure;

public sealed class NavBadges
{
    private readonly IServiceProvider _services;
    private readonly UserSession _session;

    /// <summary>
    /// Single-permit gate that RefreshAsync tries with a zero timeout, so a second call during a
    /// running refresh returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Time of the last completed full refresh; MinValue lets the first call pass the throttle.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue;
    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(2);

    public NavBadges(IServiceProvider services, UserSession session)
    {
        _services = services;
        _session = session;
    }

    public int Insights { get; private set; }
    public int Anomalies { get; private set; }
    public int LowStock { get; private set; }
    public int FailedEvents { get; private set; }
    public int OverduePurchaseOrders { get; private set; }
    public int GrnDiscrepancies { get; private set; }
    public int OpenTables { get; private set; }
    public int KitchenPending { get; private set; }
    public int PasswordHelp { get; private set; }
    public int PlatformPasswordHelp { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Changed fires only when the count actually differs, so pushing the same value twice notifies
    /// once.
    /// </summary>
    public void SetPasswordHelp(int count, bool platform = false)
    {
        if (platform)
        {
            if (PlatformPasswordHelp == count) return;
            PlatformPasswordHelp = count;
        }
        else
        {
            if (PasswordHelp == count) return;
            PasswordHelp = count;
        }
        Changed?.Invoke();
    }

    // Focused refresh: the sidebar badge only cares about this one number, so
    // re-loading it mustn't cost the full fan-out of RefreshAsync on every sign-in/visit.
    public async Task RefreshPasswordHelpAsync()
    {
        // A new scope per call ties the scoped API clients to this load; they are disposed when
        // the method returns.
        using var scope = _services.CreateScope();
        await LoadPasswordHelpAsync(scope.ServiceProvider);
        Changed?.Invoke();
    }

    private async Task LoadPasswordHelpAsync(IServiceProvider sp)
    {
        var shopId = _session.CurrentShopId;
        // The shop count needs manager rights and a current shop; otherwise PasswordHelp keeps its
        // previous value rather than resetting to zero.
        if (_session.IsManager && !string.IsNullOrWhiteSpace(shopId))
        {
            try
            {
                var ph = await sp.GetRequiredService<IAuthApi>().GetPasswordHelpAsync(shopId);
                PasswordHelp = ph?.Data?.Count ?? 0;
            }
            catch { /* Best-effort */ }
        }

        if (_session.IsPlatformAdmin)
        {
            try
            {
                var pph = await sp.GetRequiredService<IPlatformApi>().GetPasswordHelpAsync(false);
                PlatformPasswordHelp = pph?.Data?.Count ?? 0;
            }
            catch { /* Best-effort */ }
        }
    }

    public async Task RefreshAsync(bool force = false)
    {
        var shopId = _session.CurrentShopId;
        if (string.IsNullOrWhiteSpace(shopId)) return;
        // Example: loaded at 10:00, a non-forced call at 10:01 returns immediately, while one at
        // 10:02 or later proceeds.
        if (!force && DateTime.UtcNow - _loadedAt < MinInterval) return;
        if (!await _gate.WaitAsync(0)) return;
        using var _ = ClientApp.Background();
        try
        {
            using var scope = _services.CreateScope();
            var sp = scope.ServiceProvider;

            // Analytics dashboard (aggregated counts: insights/anomalies/low-stock)
            try
            {
                var da = await sp.GetRequiredService<IAnalyticsApi>().GetDashboardAsync(shopId!);
                var dash = da?.Data;
                if (dash is not null)
                {
                    // Only insights with status Unread are counted, and a null list yields zero;
                    // the feeds below may overwrite these values.
                    Insights = dash.TopInsights?.Count(i => i.Status == "Unread") ?? 0;
                    Anomalies = dash.Anomalies?.OpenCount ?? 0;
                    LowStock = dash.Inventory?.LowStockCount ?? 0;
                }
            }
            catch { /* best-effort — the bell and sidebar degrade gracefully */ }

            // Dedicated anomaly/insight feeds carry the exact OpenCount/UnreadCount.
            try
            {
                // take 1 is enough because only the totals are read; these replace the dashboard
                // figures only on a successful response with data.
                var an = await sp.GetRequiredService<IAnalyticsApi>().GetAnomaliesAsync(shopId!, take: 1);
                if (an?.Success == true && an.Data is not null) Anomalies = an.Data.OpenCount;
                var ins = await sp.GetRequiredService<IAnalyticsApi>().GetInsightsAsync(shopId!, take: 1);
                if (ins?.Success == true && ins.Data is not null) Insights = ins.Data.UnreadCount;
            }
            catch { }

            // Tabs: open tables + unserved kitchen items.
            try
            {
                var tabSvc = sp.GetRequiredService<ITabService>();
                var all = await tabSvc.GetAllAsync(shopId!);
                var kitchen = await tabSvc.GetKitchenOrdersAsync(shopId!);
                // Held tables count as open; KitchenPending sums the items still Sent or Preparing
                // across all kitchen orders.
                OpenTables = all.Count(t => t.Status is "Open" or "Held");
                KitchenPending = kitchen.Sum(o => o.Items.Count(i => i.Status is "Sent" or "Preparing"));
            }
            catch { }

            // Financial sync
            try
            {
                var fe = await sp.GetRequiredService<IFinancialEventApi>().GetFailedAsync(shopId!);
                FailedEvents = fe?.Data?.Count ?? 0;
            }
            catch { }

            // Purchase Orders
            try
            {
                var pos = await sp.GetRequiredService<IPurchaseOrderService>().GetByShopAsync(shopId!);
                OverduePurchaseOrders = pos.Count(o => o.IsOverdue);
            }
            catch { }

            // GRNs
            try
            {
                var grns = await sp.GetRequiredService<IGoodsReceivedNoteService>().GetByShopAsync(shopId!);
                // A note counts once even if it has both an invoice discrepancy and Discrepancy
                // status.
                GrnDiscrepancies = grns.Count(g => g.HasInvoiceDiscrepancy || g.Status == "Discrepancy");
            }
            catch { }

            // Password-help requests that need a human to issue a fresh code.
            await LoadPasswordHelpAsync(sp);

            // Stamped after every section has run, even failed ones, so a partly failed refresh
            // still starts the two-minute throttle.
            _loadedAt = DateTime.UtcNow;
            Changed?.Invoke();
        }
        finally
        {
            // Released in finally so an exception cannot leave the gate held and block every later
            // refresh.
            _gate.Release();
        }
    }
}
