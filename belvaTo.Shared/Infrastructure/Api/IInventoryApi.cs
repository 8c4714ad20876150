/*
 * Refit client for stock: a shop's movement log, per-product movements and on-hand count, and
 * single and bulk adjustments. It also covers the supplier side: returns are created, listed by an
 * optional status and later marked credited, and supplier payments are recorded and can be voided
 * by id.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Stock levels and movements.</summary>
public interface IInventoryApi
{
    /// <summary>The shop's movements, newest first; one type only when given.</summary>
    [Get("/api/shops/{shopId}/inventory/movements")]
    Task<ApiResponse<List<InventoryDto>>> GetShopMovementsAsync(string shopId, string? type, int take);

    [Get("/api/inventory/products/{productId}/movements")]
    Task<ApiResponse<List<InventoryDto>>> GetByProductAsync(string productId);

    /// <summary>
    /// The stock figure comes back as a bare int inside the envelope.
    /// </summary>
    [Get("/api/inventory/products/{productId}/stock")]
    Task<ApiResponse<int>> GetStockAsync(string productId);

    [Post("/api/inventory/movements")]
    Task<ApiResponse<InventoryDto>> RecordMovementAsync([Body] RecordMovementRequest request);

    /// <summary>
    /// One request adjusts many products and answers every movement it records.
    /// </summary>
    [Post("/api/inventory/bulk-adjust")]
    Task<ApiResponse<List<InventoryDto>>> BulkAdjustAsync([Body] BulkAdjustRequest request);

    [Get("/api/shops/{shopId}/supplier-returns")]
    Task<ApiResponse<List<SupplierReturnDto>>> GetSupplierReturnsAsync(string shopId, string? status);

    [Post("/api/shops/{shopId}/supplier-returns")]
    Task<ApiResponse<SupplierReturnDto>> CreateSupplierReturnAsync(string shopId, [Body] CreateSupplierReturnRequest request);

    /// <summary>
    /// What the shop owes one supplier, read by supplier id under the shop.
    /// </summary>
    [Get("/api/shops/{shopId}/suppliers/{supplierId}/owed")]
    Task<ApiResponse<SupplierOwedDetailDto>> GetSupplierOwedAsync(string shopId, string supplierId);

    [Post("/api/shops/{shopId}/supplier-payments")]
    Task<ApiResponse<SupplierPaymentDto>> RecordSupplierPaymentAsync(string shopId, [Body] RecordSupplierPaymentRequest request);

    [Post("/api/shops/{shopId}/supplier-payments/{paymentId}/void")]
    Task<ApiResponse<SupplierPaymentDto>> VoidSupplierPaymentAsync(string shopId, string paymentId, [Body] VoidSupplierPaymentRequest request);

    /// <summary>
    /// Marking a return credited takes a SupplierCreditedRequest body.
    /// </summary>
    [Post("/api/shops/{shopId}/supplier-returns/{returnId}/credited")]
    Task<ApiResponse<SupplierReturnDto>> MarkSupplierReturnCreditedAsync(string shopId, string returnId, [Body] SupplierCreditedRequest request);
}
