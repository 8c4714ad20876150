/*
 * Contract for supplier purchase orders: listing by shop and optional status, fetching, creating,
 * sending, recording the supplier's invoice and moving an order between statuses.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface IPurchaseOrderService
{
    Task<List<PurchaseOrderListItemDto>> GetByShopAsync(string shopId, string? status = null);
    Task<PurchaseOrderDto?> GetByIdAsync(string id);
    /// <summary>The order made, or null when it was refused.</summary>
    Task<PurchaseOrderDto?> CreateAsync(CreatePurchaseOrderRequest request);
    Task<bool> SendAsync(string id);
    Task<bool> RecordInvoiceAsync(string id, RecordSupplierInvoiceRequest request);
    Task<PurchaseOrderDto?> TransitionStatusAsync(string id, TransitionPurchaseOrderStatusRequest request);
}
