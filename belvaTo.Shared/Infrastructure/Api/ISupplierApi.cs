using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's suppliers.</summary>
public interface ISupplierApi
{
    [Get("/api/shops/{shopId}/suppliers")]
    Task<ApiResponse<List<SupplierDto>>> GetByShopAsync(string shopId, string? status = null);

    /// <summary>The shop's suppliers as one list (search by name, or null for all).</summary>
    [Get("/api/shops/{shopId}/suppliers/list")]
    Task<ApiResponse<SupplierListDto>> GetListByShopAsync(string shopId, string? search);

    [Post("/api/suppliers")]
    Task<ApiResponse<SupplierDto>> CreateAsync([Body] CreateSupplierRequest request);

    [Put("/api/suppliers/{supplierId}")]
    Task<ApiResponse<SupplierDto>> UpdateAsync(string supplierId, [Body] UpdateSupplierRequest request);
}
