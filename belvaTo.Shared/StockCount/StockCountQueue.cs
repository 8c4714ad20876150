using System.Text.Json;
using belvaTo.Shared.Models.DTOs;
using SQLite;

namespace belvaTo.Shared.StockCount;

/// <summary>A stock count taken at the till, waiting to be sent to its stocktake.</summary>
public class LocalStockCount
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string SessionId { get; set; } = "";
    /// <summary>The counted lines, as JSON.</summary>
    public string ItemsJson { get; set; } = "[]";
    public DateTime CountedAt { get; set; } = DateTime.UtcNow;
    public bool Pending { get; set; } = true;
    public string? LastError { get; set; }
}

/// <summary>
/// Stocktakes run online, but a count taken while offline is kept here and pushed once the till
/// is back: a count that fails to go stays pending for the next push.
/// </summary>
public sealed class StockCountQueue(SQLiteAsyncConnection db, Action<string>? log)
{
    public async Task EnqueueAsync(string sessionId, List<StockCountLineDto> lines)
    {
        await db.CreateTableAsync<LocalStockCount>();
        await db.InsertAsync(new LocalStockCount { SessionId = sessionId, ItemsJson = JsonSerializer.Serialize(lines) });
    }

    public async Task<int> PendingCountAsync()
    {
        await db.CreateTableAsync<LocalStockCount>();
        return await db.Table<LocalStockCount>().Where(c => c.Pending).CountAsync();
    }

    /// <summary>Sends each pending count through <paramref name="push"/>; the ones it takes stop being pending.</summary>
    public async Task PushPendingAsync(Func<LocalStockCount, Task<bool>> push)
    {
        await db.CreateTableAsync<LocalStockCount>();
        foreach (var count in await db.Table<LocalStockCount>().Where(c => c.Pending).OrderBy(c => c.CountedAt).ToListAsync())
        {
            try
            {
                count.Pending = !await push(count);
                count.LastError = count.Pending ? "Not accepted" : null;
            }
            catch (Exception ex)
            {
                count.LastError = ex.Message;
                log?.Invoke($"stock count {count.Id}: {ex.Message}");
            }
            await db.UpdateAsync(count);
        }
    }

    /// <summary>The queued count as the stocktake service takes it.</summary>
    public static StockCountRequest ToRequest(LocalStockCount count) =>
        new(JsonSerializer.Deserialize<List<StockCountLineDto>>(count.ItemsJson) ?? [], count.CountedAt);
}
