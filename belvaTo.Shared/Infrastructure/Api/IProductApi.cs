using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IProductApi
{
    [Get("/api/shops/{shopId}/products")]
    Task<ApiResponse<List<ProductDto>>> GetByShopAsync(string shopId);
}
