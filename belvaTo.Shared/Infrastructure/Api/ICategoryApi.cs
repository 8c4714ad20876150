using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ICategoryApi
{
    [Get("/api/shops/{shopId}/categories")]
    Task<ApiResponse<List<CategoryDto>>> GetByShopAsync(string shopId);
}
