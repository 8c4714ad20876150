using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.Offline;
using SQLite;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>A product that ran low or out; urgent when it is out.</summary>
public sealed record StockAlert(string ProductId, string Text, bool Urgent);

/// <summary>Tells the cashier when products in the till's catalogue run low or out.</summary>
public interface IStockAlerts
{
    event Action<StockAlert>? Alert;
    void Start();
    /// <summary>Whether the product's stock fell, on another till, within the last few minutes.</summary>
    bool SoldElsewhereRecently(string productId);
}

/// <summary>
/// Checks the device's product cache every few minutes and raises an alert once per product as
/// it reaches its reorder level, and again if it then runs out.
/// </summary>
public sealed class StockAlerts(SQLiteAsyncConnection db, UserSession session) : IStockAlerts
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(3);
    private readonly Dictionary<string, bool> _told = [];
    /// <summary>Each product's stock at the last check, and when a check last found it lower.</summary>
    private readonly Dictionary<string, decimal> _seen = [];
    private readonly Dictionary<string, DateTime> _fell = [];
    private Timer? _timer;

    public event Action<StockAlert>? Alert;

    public void Start() => _timer ??= new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(15), Every);

    /// <summary>One pass over the cache; public so a caller can check at once.</summary>
    public async Task CheckAsync()
    {
        if (!session.IsAuthenticated || string.IsNullOrEmpty(session.ShopId)) return;
        try
        {
            var shopId = session.ShopId;
            foreach (var p in await db.Table<LocalProduct>().Where(p => p.ShopId == shopId).ToListAsync())
            {
                if (_seen.TryGetValue(p.Id, out var before) && p.StockQuantity < before) _fell[p.Id] = DateTime.UtcNow;
                _seen[p.Id] = p.StockQuantity;
            }
            var low = await db.Table<LocalProduct>()
                .Where(p => p.ShopId == shopId && p.IsActive && p.StockQuantity <= p.ReorderLevel).ToListAsync();
            foreach (var p in low)
            {
                var isOut = p.StockQuantity <= 0;
                if (_told.TryGetValue(p.Id, out var wasOut) && (wasOut || !isOut)) continue;
                _told[p.Id] = isOut;
                Alert?.Invoke(new StockAlert(p.Id, isOut ? $"{p.Name} is out of stock" : $"{p.Name} is running low ({p.StockQuantity:0.##} left)", isOut));
            }
            foreach (var back in _told.Keys.Except(low.Select(p => p.Id)).ToList()) _told.Remove(back);
        }
        catch (SQLiteException) { /* the table comes with the start-up task */ }
    }

    public bool SoldElsewhereRecently(string productId) => _fell.TryGetValue(productId, out var at) && DateTime.UtcNow - at < Every;
}
