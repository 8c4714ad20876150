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
        if (!res.Success || res.Data is null) return;
        await LocalCache.ReplaceShopRowsAsync(db, shopId, "Category", res.Data.Select(x => new LocalCategory
        {
            Id = x.Id, ShopId = shopId, Name = x.Name, ParentId = x.ParentId, SortOrder = x.SortOrder, UpdatedAt = x.UpdatedAt,
        }));
    }

    // specials: added for the specials screens
    public async Task<List<CategoryDto>> GetAllAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];
}
