using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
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
        await LocalCache.ReplaceShopRowsAsync(db, shopId, "Product", res.Data.Select(p => new LocalProduct
        {
            Id = p.Id, ShopId = shopId, Name = p.Name, SKU = p.SKU, Barcode = p.Barcode, CategoryId = p.CategoryId,
            Price = p.Price, CostPrice = p.CostPrice, StockQuantity = p.StockQuantity, ReorderLevel = p.ReorderLevel, IsActive = p.IsActive,
            ImageUrl = p.ImageUrl, UpdatedAt = p.UpdatedAt,
        }));
    }

    // specials: added for the specials screens
    public async Task<List<ProductDto>> GetAllAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];
}
