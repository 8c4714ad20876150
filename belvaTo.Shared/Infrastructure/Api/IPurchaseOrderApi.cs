using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IPurchaseOrderApi
{
    [Get("/api/shops/{shopId}/purchase-orders")]
    Task<ApiResponse<List<PurchaseOrderListItemDto>>> GetByShopAsync(string shopId, string? status = null);
}
