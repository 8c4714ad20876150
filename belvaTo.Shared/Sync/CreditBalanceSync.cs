using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using SQLite;

namespace belvaTo.Shared.Sync;

/// <summary>A customer's credit figures as last saved on the device.</summary>
public class LocalCreditBalance
{
    /// <summary>Shop id and customer id joined by '|'.</summary>
    [PrimaryKey] public string Key { get; set; } = "";
    [Indexed] public string ShopId { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string Json { get; set; } = "";
    public DateTime SavedAtUtc { get; set; }
}

/// <summary>A customer's saved credit figures: as of when, and payments taken here not yet counted in them.</summary>
public sealed record CreditOfflineView(CreditSummaryDto Summary, DateTime AsOfUtc, decimal Uncounted);

/// <summary>Keeps customers' credit balances on the device, so the till can show them offline.</summary>
public interface ICreditBalanceSync
{
    /// <summary>Replaces the saved balances of a shop with the cloud's.</summary>
    Task RefreshFromCloudAsync(string shopId);

    /// <summary>Saves one customer's live figures.</summary>
    Task SaveAsync(string shopId, CreditSummaryDto summary);

    /// <summary>One customer's saved figures, or null when never saved at this shop.</summary>
    Task<CreditOfflineView?> GetOfflineAsync(string shopId, string customerId);
}

public sealed class CreditBalanceSync(ICreditApi api, SQLiteAsyncConnection db) : ICreditBalanceSync
{
    public async Task RefreshFromCloudAsync(string shopId)
    {
        var res = await api.GetSummariesAsync(shopId);
        if (!res.Success || res.Data is null) return;
        await db.CreateTableAsync<LocalCreditBalance>();
        var now = DateTime.UtcNow;
        await db.RunInTransactionAsync(c =>
        {
            c.Execute("DELETE FROM LocalCreditBalance WHERE ShopId = ?", shopId);
            foreach (var s in res.Data)
                c.Insert(Row(shopId, s, now));
        });
    }

    public async Task SaveAsync(string shopId, CreditSummaryDto summary)
    {
        await db.CreateTableAsync<LocalCreditBalance>();
        await db.InsertOrReplaceAsync(Row(shopId, summary, DateTime.UtcNow));
    }

    /// <summary>Account payments taken on this device and still queued are shown beside the balance, not folded into it.</summary>
    public async Task<CreditOfflineView?> GetOfflineAsync(string shopId, string customerId)
    {
        await db.CreateTableAsync<LocalCreditBalance>();
        var row = await db.FindAsync<LocalCreditBalance>($"{shopId}|{customerId}");
        if (row is null) return null;
        await db.CreateTableAsync<SyncQueueEntity>();
        var pending = await db.Table<SyncQueueEntity>().Where(q => q.ShopId == shopId && q.EntityType == "CreditPayment").ToListAsync();
        var uncounted = pending.Select(q => JsonSerializer.Deserialize<CreditPaymentQueued>(q.PayloadJson))
            .Where(p => p?.CustomerId == customerId).Sum(p => p!.Amount);
        return new CreditOfflineView(JsonSerializer.Deserialize<CreditSummaryDto>(row.Json)!, row.SavedAtUtc, uncounted);
    }

    private static LocalCreditBalance Row(string shopId, CreditSummaryDto s, DateTime at) =>
        new() { Key = $"{shopId}|{s.CustomerId}", ShopId = shopId, CustomerId = s.CustomerId, Json = JsonSerializer.Serialize(s), SavedAtUtc = at };

    /// <summary>What a queued credit payment carries that this view reads.</summary>
    private sealed record CreditPaymentQueued(string CustomerId, decimal Amount);
}
