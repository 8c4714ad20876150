using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ITabApi
{
    [Get("/api/shops/{shopId}/tabs")]
    Task<ApiResponse<List<TabDto>>> GetAllAsync(string shopId);

    [Get("/api/shops/{shopId}/kitchen/orders")]
    Task<ApiResponse<List<KitchenOrderDto>>> GetKitchenOrdersAsync(string shopId);
}
