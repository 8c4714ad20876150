/*
 * Contract for stock levels and movements, and for the supplier side of stock: returns, credits,
 * amounts owed and payments. Reads return plain values or lists. Changes that can be refused
 * return the result paired with an error text, except BulkAdjustAsync, which answers only true or
 * false.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Stock on hand, its movements, and stock sent back to suppliers.</summary>
public interface IInventoryService
{
    /// <summary>
    /// take caps how many movements come back, and type may be null.
    /// </summary>
    Task<List<InventoryDto>> GetShopMovementsAsync(string shopId, string? type, int take);
    Task<List<InventoryDto>> GetByProductAsync(string productId);
    Task<int> GetStockAsync(string productId);
    /// <summary>The movement as recorded, or why it wasn't.</summary>
    Task<(InventoryDto? Movement, string? Error)> TryRecordMovementAsync(RecordMovementRequest request);
    Task<bool> BulkAdjustAsync(BulkAdjustRequest request);
    Task<List<SupplierReturnDto>> GetSupplierReturnsAsync(string shopId, string? status);
    Task<(SupplierReturnDto? Return, string? Error)> CreateSupplierReturnAsync(string shopId, CreateSupplierReturnRequest request);
    Task<(SupplierReturnDto? Return, string? Error)> MarkSupplierReturnCreditedAsync(string shopId, string returnId, SupplierCreditedRequest request);
    Task<(SupplierOwedDetailDto? Detail, string? Error)> GetSupplierOwedAsync(string shopId, string supplierId);
    Task<(SupplierPaymentDto? Payment, string? Error)> RecordSupplierPaymentAsync(string shopId, RecordSupplierPaymentRequest request);
    /// <summary>
    /// Voiding a payment takes a reason as plain text.
    /// </summary>
    Task<(SupplierPaymentDto? Payment, string? Error)> VoidSupplierPaymentAsync(string shopId, string paymentId, string reason);
}
