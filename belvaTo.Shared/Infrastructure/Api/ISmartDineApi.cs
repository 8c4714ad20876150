using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>SmartDine: table ordering, kitchen and floor screens.</summary>
public interface ISmartDineApi
{
    /// <summary>Orders not yet paid or cancelled.</summary>
    [Get("/api/smartdine/{shopId}/orders/active")]
    Task<ApiResponse<List<SmartDineOrderDto>>> GetActiveOrdersAsync(string shopId);

    /// <summary>Every order of the shop, whichever way it came in.</summary>
    [Get("/api/smartdine/{shopId}/orders")]
    Task<ApiResponse<List<SmartDineOrderDto>>> GetAllOrdersAsync(string shopId);

    /// <summary>Moves an order on; a completed or cancelled one stays as it is.</summary>
    [Put("/api/smartdine/orders/{orderId}/status")]
    Task<ApiResponse<SmartDineOrderDto>> UpdateStatusAsync(string orderId, [Body] UpdateSmartDineStatusRequest request);

    /// <summary>The shop's menu for guests (no sign-in).</summary>
    [Get("/api/smartdine/{shopId}/menu")]
    Task<ApiResponse<SmartDineMenuDto>> GetMenuAsync(string shopId);

    [Post("/api/smartdine/{shopId}/wait-prediction")]
    Task<ApiResponse<SmartDineWaitPrediction>> PredictWaitAsync(string shopId, [Body] SmartDineCartRequest request);

    [Post("/api/smartdine/{shopId}/upsell")]
    Task<ApiResponse<List<SmartDineMenuItemDto>>> GetUpsellAsync(string shopId, [Body] List<string> productIds);

    /// <summary>Places a guest's order; refused when it is empty or names what the shop doesn't sell.</summary>
    [Post("/api/smartdine/orders")]
    Task<ApiResponse<SmartDineOrderDto>> PlaceOrderAsync([Body] PlaceSmartDineOrderRequest request);

    [Get("/api/smartdine/orders/{orderId}")]
    Task<ApiResponse<SmartDineOrderDto>> GetOrderAsync(string orderId);
}
