/*
 * Serves products from two places. The API covers lists, low stock, creates and updates. A local
 * SQLite catalogue covers GetByIdAsync and GetCachedAsync. SyncCacheAsync fills the catalogue by
 * replacing the shop's cached rows with the API's current list, converted through ToLocal.
 * FromLocal turns cached rows back into DTOs. RefreshFromCloudAsync reuses that sync for whichever
 * shop owns the given products.
 */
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
        // A failed response or a null payload returns early, leaving the cached catalogue as it
        // was.
        if (!res.Success || res.Data is null) return;
        // The "Product" label names the row kind for LocalCache. Each row is converted with this
        // shop id.
        await LocalCache.ReplaceShopRowsAsync(db, shopId, "Product", res.Data.Select(p => ToLocal(p, shopId)));
    }

    /// <summary>A product as the device's offline catalogue keeps it.</summary>
    public static LocalProduct ToLocal(ProductDto p, string shopId) => new()
    {
        Id = p.Id, ShopId = shopId, Name = p.Name, SKU = p.SKU, Barcode = p.Barcode, CategoryId = p.CategoryId,
        Price = p.Price, CostPrice = p.CostPrice, StockQuantity = p.StockQuantity, ReorderLevel = p.ReorderLevel, IsActive = p.IsActive,
        ImageUrl = p.ImageUrl, UpdatedAt = p.UpdatedAt,
    };

    /// <summary>
    /// A null status keeps every product, "Active" keeps active ones, and any other text keeps
    /// inactive ones. Only purchasable true adds a filter: inventory must be tracked and the
    /// product not discontinued. For example, status "Archived" with purchasable null returns all
    /// inactive products.
    /// </summary>
    public async Task<List<ProductDto>> GetAllAsync(string shopId, string? status = null, bool? purchasable = null) =>
        ((await api.GetByShopAsync(shopId)).Data ?? [])
            .Where(p => status is null || p.IsActive == (status == "Active"))
            .Where(p => purchasable != true || (p.TrackInventory && !p.IsDiscontinued)).ToList();

    public async Task<ProductDto?> GetByIdAsync(string productId)
    {
        await db.CreateTableAsync<LocalProduct>();
        // The lookup is by primary key on the local table only; no API call is made, and a missing
        // row gives null.
        return await db.FindAsync<LocalProduct>(productId) is { } p ? FromLocal(p) : null;
    }

    public async Task<List<ProductDto>> GetCachedAsync(string shopId)
    {
        await db.CreateTableAsync<LocalProduct>();
        // Rows are converted first and then sorted by name.
        return (await db.Table<LocalProduct>().Where(p => p.ShopId == shopId).ToListAsync()).Select(FromLocal).OrderBy(p => p.Name).ToList();
    }

    public async Task<(bool Ok, string? Error)> SetStockAsync(string productId, UpdateStockRequest request)
    {
        var (product, error) = await ApiCalls.TryAsync(() => api.UpdateStockAsync(productId, request));
        // Ok is true only when a product came back; Error carries the failure text.
        return (product is not null, error);
    }

    /// <summary>
    /// A null SKU becomes an empty string, and ReorderLevel is cast to int for the DTO.
    /// </summary>
    private static ProductDto FromLocal(LocalProduct p) => new()
    {
        Id = p.Id, ShopId = p.ShopId, Name = p.Name, SKU = p.SKU ?? "", Barcode = p.Barcode, CategoryId = p.CategoryId, Price = p.Price,
        CostPrice = p.CostPrice, StockQuantity = p.StockQuantity, ReorderLevel = (int)p.ReorderLevel, IsActive = p.IsActive, ImageUrl = p.ImageUrl,
        UpdatedAt = p.UpdatedAt,
    };

    public async Task RefreshFromCloudAsync(IEnumerable<string> productIds)
    {
        await db.CreateTableAsync<LocalProduct>();
        // Stops at the first id found in the cache and resyncs that product's whole shop once. For
        // ids x and y with only y cached, one sync of y's shop runs. If no id is cached, nothing
        // happens.
        foreach (var id in productIds)
            if (await db.FindAsync<LocalProduct>(id) is { } cached) { await SyncCacheAsync(cached.ShopId); return; }
    }

    public async Task<List<ProductDto>> GetLowStockAsync(string shopId) => (await api.GetLowStockAsync(shopId)).Data ?? [];

    public async Task<ProductDto?> CreateAsync(CreateProductRequest request) => (await api.CreateAsync(request)).Data;

    public async Task<ProductDto?> UpdateAsync(string productId, UpdateProductRequest request) => (await api.UpdateAsync(productId, request)).Data;

    /// <summary>
    /// Unlike SetStockAsync, this returns Data directly and lets exceptions reach the caller.
    /// </summary>
    public async Task<ProductDto?> UpdateStockAsync(string productId, UpdateStockRequest request) => (await api.UpdateStockAsync(productId, request)).Data;
}
