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
}
