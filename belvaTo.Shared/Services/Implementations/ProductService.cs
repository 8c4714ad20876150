using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class ProductService(IProductApi api, SQLiteAsyncConnection db) : IProductService
{
    public async Task SyncCacheAsync(string shopId)
    {
        var res = await api.GetByShopAsync(shopId);
        if (!res.Success || res.Data is null) return;
        await db.CreateTableAsync<LocalProduct>();
        await db.CreateTableAsync<SyncQueueEntity>();
        // Rows changed here and not yet pushed stay as they are.
        var pending = (await db.Table<SyncQueueEntity>().Where(q => q.EntityType == "Product").ToListAsync())
            .Select(q => q.EntityId).ToHashSet();
        await db.RunInTransactionAsync(c =>
        {
            c.Execute("DELETE FROM LocalProduct WHERE ShopId = ? AND Id NOT IN (SELECT EntityId FROM SyncQueueEntity WHERE EntityType = ?)", shopId, "Product");
            foreach (var row in res.Data.Where(x => !pending.Contains(x.Id)).Select(p => new LocalProduct
            {
                Id = p.Id, ShopId = shopId, Name = p.Name, SKU = p.SKU, Barcode = p.Barcode, CategoryId = p.CategoryId,
                Price = p.Price, CostPrice = p.CostPrice, StockQuantity = p.StockQuantity, ReorderLevel = p.ReorderLevel, IsActive = p.IsActive,
                ImageUrl = p.ImageUrl, UpdatedAt = p.UpdatedAt,
            }))
                c.Insert(row);
        });
    }
}
