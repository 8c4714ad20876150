/*
 * Reads a shop's categories from the API and mirrors them into the device's LocalCategory table,
 * then builds a category tree from that cache for offline use; full listing, create and update go
 * straight to the API.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class CategoryService(ICategoryApi api, SQLiteAsyncConnection db) : ICategoryService
{
    public async Task SyncCacheAsync(string shopId)
    {
        var res = await api.GetByShopAsync(shopId);
        // A failed or empty answer leaves the cache as it was.
        if (!res.Success || res.Data is null) return;
        await LocalCache.ReplaceShopRowsAsync(db, shopId, "Category", res.Data.Select(x => new LocalCategory
        {
            Id = x.Id, ShopId = shopId, Name = x.Name, ParentId = x.ParentId, SortOrder = x.SortOrder, UpdatedAt = x.UpdatedAt,
        }));
    }

    public async Task<List<CategoryDto>> GetCachedTreeAsync(string shopId)
    {
        await db.CreateTableAsync<LocalCategory>();
        var all = (await db.Table<LocalCategory>().Where(c => c.ShopId == shopId).ToListAsync())
            .Select(c => new CategoryDto { Id = c.Id, ShopId = c.ShopId, Name = c.Name, ParentId = c.ParentId, SortOrder = c.SortOrder, UpdatedAt = c.UpdatedAt })
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
        // Every node gets its children, so nested categories appear both under their parent and in
        // the flat list.
        foreach (var c in all) c.Children = all.Where(ch => ch.ParentId == c.Id).ToList();
        // Roots are categories with no parent or whose parent is not cached, so an orphan still
        // shows at top level; the SortOrder and Name order is kept.
        return all.Where(c => c.ParentId is null || all.All(p => p.Id != c.ParentId)).ToList();
    }

    public async Task<List<CategoryDto>> GetAllAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];

    public async Task<CategoryDto?> CreateAsync(CreateCategoryRequest request) => (await api.CreateAsync(request)).Data;

    public async Task<CategoryDto?> UpdateAsync(string categoryId, UpdateCategoryRequest request) => (await api.UpdateAsync(categoryId, request)).Data;
}
