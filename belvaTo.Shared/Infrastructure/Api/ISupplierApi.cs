using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's suppliers.</summary>
public interface ISupplierApi
{
    [Get("/api/shops/{shopId}/suppliers")]
    Task<ApiResponse<List<SupplierDto>>> GetByShopAsync(string shopId);
}
