using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ITabApi
{
    [Get("/api/shops/{shopId}/tabs")]
    Task<ApiResponse<List<TabDto>>> GetAllAsync(string shopId);

    [Get("/api/tabs/{tabId}")]
    Task<ApiResponse<TabDto>> GetByIdAsync(string tabId);

    /// <summary>Settles the tab as a sale; a split tab's last part closes it with what that guest tendered.</summary>
    [Post("/api/tabs/{tabId}/close")]
    Task<ApiResponse<TabDto>> CloseAsync(string tabId, [Body] CloseTabRequest request);

    [Post("/api/tabs/{tabId}/items")]
    Task<ApiResponse<TabDto>> AddItemAsync(string tabId, [Body] AddTabItemRequest request);

    [Post("/api/tabs/{tabId}/discount")]
    Task<ApiResponse<TabDto>> ApplyDiscountAsync(string tabId, [Body] TabDiscountRequest request);

    [Get("/api/shops/{shopId}/kitchen/orders")]
    Task<ApiResponse<List<KitchenOrderDto>>> GetKitchenOrdersAsync(string shopId);
}
