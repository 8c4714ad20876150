using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Source of truth for the POS dashboard's live panels.
///
/// Holds one shared snapshot of the drawer, today's sales and the order inbox,
/// exposes derived properties for the panels, and raises
/// <see cref="OnChange"/> after every load so any subscribed component stays live.
/// </summary>
public sealed class PosLiveState
{
    private readonly UserSession _session;
    private readonly ICashDrawerService _drawers;
    private readonly ITransactionService _transactions;
    private readonly IWhatsAppOrderApi _whatsApp;
    private readonly ISmartDineService _smartDine;
    private readonly ISyncService _sync;
    private readonly AppState _appState;
    private readonly ILogger<PosLiveState> _log;

    public PosLiveState(
        UserSession session,
        ICashDrawerService drawers,
        ITransactionService transactions,
        IWhatsAppOrderApi whatsApp,
        ISmartDineService smartDine,
        ISyncService sync,
        AppState appState,
        ILogger<PosLiveState> log)
    {
        _session = session;
        _drawers = drawers;
        _transactions = transactions;
        _whatsApp = whatsApp;
        _smartDine = smartDine;
        _sync = sync;
        _appState = appState;
        _log = log;
    }

    /// <summary>Fires after any refresh.</summary>
    public event Action? OnChange;

    // ── Drawer ─────────────────────────────────────────────

    public CashDrawerDto? Drawer { get; private set; }
    public List<LocalCashMovement> Movements { get; private set; } = new();

    /// <summary>Opening float.</summary>
    public decimal Float => Drawer?.OpeningBalance ?? 0m;
    public decimal CashInDrawer => Drawer?.ExpectedBalance ?? 0m;
    public decimal PaidIn => Movements.Where(m => !m.IsOutflow).Sum(m => m.Amount);
    public decimal PaidOut => Movements.Where(m => m.IsOutflow).Sum(m => m.Amount);
    /// <summary>
    /// Drops are counted whatever their IsOutflow flag says, so a drop may also be included in
    /// PaidOut.
    /// </summary>
    public decimal SafeDrops => Movements.Where(m => m.MovementType == "CashDrop").Sum(m => m.Amount);

    // ── Today's sales ──────────────────────────────────────

    /// <summary>Today's transactions since local midnight, refreshed with the sales.</summary>
    public List<TransactionDto> TodayTransactions { get; private set; } = new();

    /// <summary>Sales total, net of refunds.</summary>
    public decimal TodaySales => TodayTransactions
        .Where(t => t.Status != "Voided" && t.Type == "Sale")
        .Sum(t => Math.Max(0m, t.TotalAmount - t.RefundedAmount));

    /// <summary>Refunds issued today, across all tenders.</summary>
    public decimal TodayRefunds => TodayTransactions
        .Where(t => t.Status != "Voided" && t.Type == "Sale")
        .Sum(t => t.RefundedAmount);

    /// <summary>Cash taken in today, net of change given.</summary>
    public decimal TodayCashSales => CashTakenIn(TodayTransactions);

    /// <summary>Cash refunded out of this drawer, inferred from the drawer arithmetic.</summary>
    public decimal DrawerCashRefunds => Drawer == null ? 0m
        : Math.Max(0m, Math.Round(
            Float + DrawerCashSales - PaidOut + PaidIn - CashInDrawer, 2));

    /// <summary>Cash sales since the drawer opened — never below what the drawer balance implies.</summary>
    public decimal DrawerCashSales => Drawer == null ? 0m
        : Math.Max(CashTakenIn(TodayTransactions.Where(t => t.TransactionDate >= Drawer.OpenedAt)),
            CashInDrawer - Float + PaidOut - PaidIn);

    /// <summary>
    /// Cash tender minus change handed back, per non-voided transaction. A sale paid 50 in cash for
    /// a total of 42.30 with 7.70 change counts as 42.30.
    /// </summary>
    private static decimal CashTakenIn(IEnumerable<TransactionDto> txs) => txs
        .Where(t => t.Status != "Voided")
        .Sum(t => t.Payments.Where(p => string.Equals(p.Method, "Cash", StringComparison.OrdinalIgnoreCase)).Sum(p => p.Amount)
            - t.ChangeAmount);
    public int TodayCount => TodayTransactions.Count(t => t.Status != "Voided" && t.Type == "Sale");
    public decimal TodayAverage => TodayCount == 0 ? 0m : Math.Round(TodaySales / TodayCount, 2);
    /// <summary>
    /// Counts every synced transaction, voided ones included, while PendingCount leaves voided ones
    /// out.
    /// </summary>
    public int SyncedCount => TodayTransactions.Count(t => t.IsSynced);
    public int PendingCount => TodayTransactions.Count(t => !t.IsSynced && t.Status != "Voided");

    // ── Inbox ──────────────────────────────────────────────

    /// <summary>Unified WhatsApp + SmartDine orders, new first, then newest first.</summary>
    public List<LiveOrder> Orders { get; private set; } = new();

    /// <summary>New (un-actioned) orders.</summary>
    public int NewOrders => Orders.Count(o => o.IsNew);
    public int WhatsAppNew => Orders.Count(o => o.Source == "WhatsApp" && o.IsNew);

    public DateTime? OrdersRefreshedAt { get; private set; }
    public bool OrdersLoading { get; private set; }

    /// <summary>Every panel, one after another.</summary>
    public async Task RefreshAllAsync()
    {
        // Run in sequence, so a slow drawer load delays the sales and orders panels. Each step
        // catches its own failures and notifies on its own.
        await RefreshDrawerAsync();
        await RefreshSalesAsync();
        await RefreshOrdersAsync();
    }

    public async Task RefreshDrawerAsync()
    {
        try
        {
            // With no signed-in user, the previous Drawer and Movements stay as they are; Notify
            // still runs from after the try.
            if (string.IsNullOrEmpty(_session.UserId)) return;
            Drawer = await _drawers.GetActiveAsync(_session.UserId);

            // Offline-first movements. Fall back to the session drawer id when
            // there is no active drawer record.
            var drawerId = Drawer?.Id ?? _session.ActiveDrawerId;
            // With no drawer id at all, movements are reset to empty so figures from a previous
            // drawer do not linger.
            Movements = string.IsNullOrEmpty(drawerId)
                ? new List<LocalCashMovement>()
                : await _drawers.GetLocalMovementsAsync(drawerId);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Drawer refresh failed");
        }
        Notify();
    }

    public async Task RefreshSalesAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(_session.ShopId)) return;
            // Local midnight converted to UTC, so the query covers today in the shop's own time
            // zone.
            var today = DateTime.Today.ToUniversalTime();
            TodayTransactions = await _transactions.GetLocalAsync(_session.ShopId, fromDate: today);
            // A failing pending count must not discard the transactions already loaded, so it is
            // caught on its own.
            try { _appState.PendingSyncCount = await _sync.GetPendingCountAsync(); } catch { /* non-fatal */ }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sales refresh failed");
        }
        Notify();
    }

    /// <summary>Set when neither order source answered.</summary>
    public string? OrdersError { get; private set; }

    /// <summary>
    /// Pull both order sources in parallel. Non-reentrant: a refresh already in
    /// flight is not stacked. Only replaces the list when at least one source
    /// answered, so a blip keeps the previous list visible instead of zeroing it.
    /// </summary>
    public async Task RefreshOrdersAsync()
    {
        if (string.IsNullOrEmpty(_session.ShopId) || !_appState.IsOnline) return;
        // Zero timeout: if another refresh holds the gate this call returns at once instead of
        // queueing behind it.
        if (!await _gate.WaitAsync(0)) return;           // already refreshing — coalesce

        // Raised before the awaits so the screen can show a loading state while both sources are
        // pending.
        OrdersLoading = true;
        Notify();
        try
        {
            var shopId = _session.ShopId;
            var wait = TimeSpan.FromSeconds(15);

            // Each source returns null on failure or after 15 seconds and an empty list on success
            // with no orders. That difference is what lets OrdersError tell "unreachable" apart
            // from "nothing pending".
            var waTask = Task.Run(async () => {
                try
                {
                    var r = await _whatsApp.GetPendingAsync(shopId).WaitAsync(wait);
                    return r?.Data?.Select(o => LiveOrder.FromWhatsApp(o)).ToList() ?? new List<LiveOrder>();
                }
                catch (Exception ex) { _log.LogDebug(ex, "WhatsApp orders unavailable"); return null; }
            });
            var sdTask = Task.Run(async () => {
                try
                {
                    var r = await _smartDine.GetActiveOrdersAsync(shopId).WaitAsync(wait);
                    return r.Select(o => LiveOrder.FromSmartDine(o)).ToList();
                }
                catch (Exception ex) { _log.LogDebug(ex, "SmartDine orders unavailable"); return null; }
            });

            await Task.WhenAll(waTask, sdTask);

            // Set only when both sources failed. One failing source still counts as success and
            // its orders are left out.
            OrdersError = waTask.Result == null && sdTask.Result == null
                ? "Couldn't reach your orders right now. Check the internet and tap refresh."
                : null;

            var merged = new List<LiveOrder>();
            merged.AddRange(waTask.Result ?? new List<LiveOrder>());
            merged.AddRange(sdTask.Result ?? new List<LiveOrder>());
            // When both sources failed the previous list is kept. When either answered the list is
            // replaced, even by an empty one.
            if (OrdersError == null || merged.Count > 0)
                Orders = merged.DistinctBy(o => o.Id).OrderByDescending(o => o.IsNew).ThenByDescending(o => o.CreatedAt).ToList();

            // Updated even when both sources failed, so this marks the last attempt rather than
            // the last success.
            OrdersRefreshedAt = DateTime.Now;
        }
        finally
        {
            OrdersLoading = false;
            _gate.Release();
            Notify();
        }
    }

    /// <summary>Single-flight guard for the orders refresh.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private void Notify() => OnChange?.Invoke();
}
