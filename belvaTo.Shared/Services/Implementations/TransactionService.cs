using System.Text.Json;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class TransactionService(SQLiteAsyncConnection db) : ITransactionService
{
    public async Task<List<TransactionDto>> GetLocalAsync(string shopId, DateTime? fromDate = null, int take = int.MaxValue)
    {
        await db.CreateTableAsync<LocalTransaction>();
        var from = fromDate ?? DateTime.MinValue;
        var rows = await db.Table<LocalTransaction>().Where(t => t.ShopId == shopId && t.TransactionDate >= from)
            .OrderByDescending(t => t.TransactionDate).Take(take).ToListAsync();
        return rows.Select(r =>
        {
            var tx = JsonSerializer.Deserialize<TransactionDto>(r.Json, RefitDefaults.Json)!;
            tx.IsSynced = r.IsSynced;
            return tx;
        }).ToList();
    }
}
