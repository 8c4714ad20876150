using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class CategoryService(ICategoryApi api, SQLiteAsyncConnection db) : ICategoryService
{
    public async Task SyncCacheAsync(string shopId)
    {
        var res = await api.GetByShopAsync(shopId);
        if (!res.Success || res.Data is null) return;
        await db.CreateTableAsync<LocalCategory>();
        await db.CreateTableAsync<SyncQueueEntity>();
        // Rows changed here and not yet pushed stay as they are.
        var pending = (await db.Table<SyncQueueEntity>().Where(q => q.EntityType == "Category").ToListAsync())
            .Select(q => q.EntityId).ToHashSet();
        await db.RunInTransactionAsync(c =>
        {
            c.Execute("DELETE FROM LocalCategory WHERE ShopId = ? AND Id NOT IN (SELECT EntityId FROM SyncQueueEntity WHERE EntityType = ?)", shopId, "Category");
            foreach (var row in res.Data.Where(x => !pending.Contains(x.Id)).Select(x => new LocalCategory
            {
                Id = x.Id, ShopId = shopId, Name = x.Name, ParentId = x.ParentId, SortOrder = x.SortOrder, UpdatedAt = x.UpdatedAt,
            }))
                c.Insert(row);
        });
    }
}
