using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Sync;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Cash-desk read layer over the offline credit balance cache (Shared.Sync
/// CreditBalanceSync). Online the page gets live figures + writes
/// through; offline the last-saved figures come back with their as-of time
/// and the unsynced-payment total — never live-looking numbers that hide
/// the uncertainty.
/// </summary>
public sealed class CreditOfflineCache
{
    /// <summary>
    /// SavedAtUtc lets the page show how old the figures are; PendingTotal is payments taken here
    /// but not yet synced, shown alongside rather than folded into the balance.
    /// </summary>
    public sealed record OfflineView(
        CreditSummaryDto Summary, DateTime SavedAtUtc, decimal PendingTotal);

    private readonly ICreditBalanceSync balances;

    public CreditOfflineCache(ICreditBalanceSync balances) => this.balances = balances;

    /// <summary>Write-through after a successful live fetch.</summary>
    public Task SaveAsync(string shopId, CreditSummaryDto summary)
        => balances.SaveAsync(shopId, summary);

    /// <summary>Last-saved figures + uncounted pending total, or null if this
    /// customer was never fetched at this shop.</summary>
    public async Task<OfflineView?> GetAsync(string shopId, string customerId)
    {
        // A customer never fetched at this shop yields null, so the page can say there are no
        // offline figures instead of showing zeros.
        var view = await balances.GetOfflineAsync(shopId, customerId);
        return view is null ? null
            : new OfflineView(view.Summary, view.AsOfUtc, view.Uncounted);
    }
}
