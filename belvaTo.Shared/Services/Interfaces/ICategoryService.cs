using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface ICategoryService
{
    /// <summary>Refreshes the device's category cache from the cloud.</summary>
    Task SyncCacheAsync(string shopId);

    Task<List<CategoryDto>> GetAllAsync(string shopId);
    /// <summary>The categories this device has kept, as a tree (parents with their Children).</summary>
    Task<List<CategoryDto>> GetCachedTreeAsync(string shopId);

    /// <summary>The category made, or null when the cloud refused it.</summary>
    Task<CategoryDto?> CreateAsync(CreateCategoryRequest request);

    Task<CategoryDto?> UpdateAsync(string categoryId, UpdateCategoryRequest request);
}
