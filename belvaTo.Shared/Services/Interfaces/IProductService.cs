using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface IProductService
{
    /// <summary>Refreshes the device's product cache from the cloud.</summary>
    Task SyncCacheAsync(string shopId);

    /// <summary>The shop's products; "Active" or "Inactive" ones only when a status is given, and only those bought from
    /// suppliers (stock counted, not discontinued) when asked.</summary>
    Task<List<ProductDto>> GetAllAsync(string shopId, string? status = null, bool? purchasable = null);

    /// <summary>The product as this device keeps it, or null.</summary>
    Task<ProductDto?> GetByIdAsync(string productId);

    /// <summary>Refreshes the cached shop that holds these products from the cloud.</summary>
    Task RefreshFromCloudAsync(IEnumerable<string> productIds);

    /// <summary>Active products at or below their low-stock line.</summary>
    Task<List<ProductDto>> GetLowStockAsync(string shopId);

    /// <summary>The product made, or null when the cloud refused it.</summary>
    Task<ProductDto?> CreateAsync(CreateProductRequest request);

    /// <summary>The product as saved, or null when the cloud refused it.</summary>
    Task<ProductDto?> UpdateAsync(string productId, UpdateProductRequest request);

    Task<ProductDto?> UpdateStockAsync(string productId, UpdateStockRequest request);
    /// <summary>The products this device has kept, for a first paint and offline use.</summary>
    Task<List<ProductDto>> GetCachedAsync(string shopId);
    /// <summary>Sets the stock count; whether the server took it, or why not.</summary>
    Task<(bool Ok, string? Error)> SetStockAsync(string productId, UpdateStockRequest request);
}
