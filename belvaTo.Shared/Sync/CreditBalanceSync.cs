using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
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

/// <summary>Keeps customers' credit balances on the device, so the till can show them offline.</summary>
public interface ICreditBalanceSync
{
    /// <summary>Replaces the saved balances of a shop with the cloud's.</summary>
    Task RefreshFromCloudAsync(string shopId);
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
                c.Insert(new LocalCreditBalance { Key = $"{shopId}|{s.CustomerId}", ShopId = shopId, CustomerId = s.CustomerId, Json = JsonSerializer.Serialize(s), SavedAtUtc = now });
        });
    }
}
