/*
 * Refit client for laundry. Orders are paged and filtered per shop, created, advanced stage by
 * stage, paid, collected or cancelled, and each of those calls answers the order as it now stands.
 * Services and the shop's customer messages are read and saved alongside the orders.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Laundry orders and services.</summary>
public interface ILaundryApi
{
    /// <summary>The shop's orders, newest first; one customer's where <paramref name="customerId"/> is given, "open" or one stage's for <paramref name="status"/>.</summary>
    [Get("/api/shops/{shopId}/laundry/orders")]
    Task<ApiResponse<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? customerId, int page, int pageSize,
        string? status = null, string? search = null, bool overdueOnly = false);

    /// <summary>
    /// The summary range uses DateOnly, so whole days are asked for with no time part.
    /// </summary>
    [Get("/api/shops/{shopId}/laundry/summary")]
    Task<ApiResponse<LaundrySummaryDto>> GetSummaryAsync(string shopId, DateOnly from, DateOnly to);

    [Get("/api/shops/{shopId}/laundry/orders/{id}")]
    Task<ApiResponse<LaundryOrderDto>> GetOrderAsync(string shopId, string id);

    [Post("/api/shops/{shopId}/laundry/orders")]
    Task<ApiResponse<LaundryOrderDto>> CreateAsync(string shopId, [Body] LaundryCreateInput input);

    /// <summary>Moves the order on to its next stage.</summary>
    [Post("/api/shops/{shopId}/laundry/orders/{id}/advance")]
    Task<ApiResponse<LaundryOrderDto>> AdvanceAsync(string shopId, string id);

    /// <summary>
    /// The payment body is nullable, unlike the bodies for collect and cancel.
    /// </summary>
    [Post("/api/shops/{shopId}/laundry/orders/{id}/payments")]
    Task<ApiResponse<LaundryOrderDto>> PayAsync(string shopId, string id, [Body] LaundryPaymentInput? input);

    [Post("/api/shops/{shopId}/laundry/orders/{id}/collect")]
    Task<ApiResponse<LaundryOrderDto>> CollectAsync(string shopId, string id, [Body] LaundryCollectInput input);

    [Post("/api/shops/{shopId}/laundry/orders/{id}/cancel")]
    Task<ApiResponse<LaundryOrderDto>> CancelAsync(string shopId, string id, [Body] LaundryCancelInput input);

    /// <summary>
    /// activeOnly is always sent and narrows the list when true.
    /// </summary>
    [Get("/api/shops/{shopId}/laundry/services")]
    Task<ApiResponse<List<LaundryServiceDto>>> GetServicesAsync(string shopId, bool activeOnly);

    /// <summary>
    /// The message texts are read and saved as one object per shop.
    /// </summary>
    [Get("/api/shops/{shopId}/laundry/messages")]
    Task<ApiResponse<LaundryMessagesDto>> GetMessagesAsync(string shopId);

    [Put("/api/shops/{shopId}/laundry/messages")]
    Task<ApiResponse<LaundryMessagesDto>> SaveMessagesAsync(string shopId, [Body] LaundryMessagesInput input);
}
