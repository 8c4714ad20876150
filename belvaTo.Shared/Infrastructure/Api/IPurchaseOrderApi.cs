/*
 * Refit client for purchase orders. Orders are listed per shop with an optional status filter,
 * read and created by id, sent to the supplier, given the supplier's invoice and moved between
 * statuses. Every change answers the order as it now stands.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IPurchaseOrderApi
{
    /// <summary>
    /// status defaults to null, and a null status is left off the query.
    /// </summary>
    [Get("/api/shops/{shopId}/purchase-orders")]
    Task<ApiResponse<PurchaseOrderListDto>> GetByShopAsync(string shopId, string? status = null);

    [Get("/api/purchase-orders/{id}")]
    Task<ApiResponse<PurchaseOrderDto>> GetByIdAsync(string id);

    [Post("/api/purchase-orders")]
    Task<ApiResponse<PurchaseOrderDto>> CreateAsync([Body] CreatePurchaseOrderRequest request);

    /// <summary>Sends a draft to the supplier.</summary>
    [Post("/api/purchase-orders/{id}/send")]
    Task<ApiResponse<PurchaseOrderDto>> SendAsync(string id);

    [Post("/api/purchase-orders/{id}/invoice")]
    Task<ApiResponse<PurchaseOrderDto>> RecordInvoiceAsync(string id, [Body] RecordSupplierInvoiceRequest request);

    [Post("/api/purchase-orders/{id}/status")]
    Task<ApiResponse<PurchaseOrderDto>> TransitionStatusAsync(string id, [Body] TransitionPurchaseOrderStatusRequest request);
}
