/*
 * Wraps the inventory API in three ways. List reads fall back to an empty list when Data is null.
 * The stock read and bulk adjust return Data or Success directly. Movement and supplier changes go
 * through ApiCalls.TryAsync and return the item or error text as a pair.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class InventoryService(IInventoryApi api) : IInventoryService
{
    /// <summary>
    /// The type filter may be null and is passed through unchanged; take is passed through as
    /// given.
    /// </summary>
    public async Task<List<InventoryDto>> GetShopMovementsAsync(string shopId, string? type, int take) =>
        (await api.GetShopMovementsAsync(shopId, type, take)).Data ?? [];

    public async Task<List<InventoryDto>> GetByProductAsync(string productId) => (await api.GetByProductAsync(productId)).Data ?? [];

    /// <summary>
    /// Returns Data exactly as the response carries it; the Success flag is not read.
    /// </summary>
    public async Task<int> GetStockAsync(string productId) => (await api.GetStockAsync(productId)).Data;

    public Task<(InventoryDto? Movement, string? Error)> TryRecordMovementAsync(RecordMovementRequest request) =>
        ApiCalls.TryAsync(() => api.RecordMovementAsync(request));

    /// <summary>
    /// Only the Success flag comes back; any payload is dropped.
    /// </summary>
    public async Task<bool> BulkAdjustAsync(BulkAdjustRequest request) => (await api.BulkAdjustAsync(request)).Success;

    public async Task<List<SupplierReturnDto>> GetSupplierReturnsAsync(string shopId, string? status) =>
        (await api.GetSupplierReturnsAsync(shopId, status)).Data ?? [];

    public Task<(SupplierReturnDto? Return, string? Error)> CreateSupplierReturnAsync(string shopId, CreateSupplierReturnRequest request) =>
        ApiCalls.TryAsync(() => api.CreateSupplierReturnAsync(shopId, request));

    public Task<(SupplierReturnDto? Return, string? Error)> MarkSupplierReturnCreditedAsync(string shopId, string returnId, SupplierCreditedRequest request) =>
        ApiCalls.TryAsync(() => api.MarkSupplierReturnCreditedAsync(shopId, returnId, request));

    public Task<(SupplierOwedDetailDto? Detail, string? Error)> GetSupplierOwedAsync(string shopId, string supplierId) =>
        ApiCalls.TryAsync(() => api.GetSupplierOwedAsync(shopId, supplierId));

    public Task<(SupplierPaymentDto? Payment, string? Error)> RecordSupplierPaymentAsync(string shopId, RecordSupplierPaymentRequest request) =>
        ApiCalls.TryAsync(() => api.RecordSupplierPaymentAsync(shopId, request));

    /// <summary>
    /// The reason text is wrapped in a VoidSupplierPaymentRequest body.
    /// </summary>
    public Task<(SupplierPaymentDto? Payment, string? Error)> VoidSupplierPaymentAsync(string shopId, string paymentId, string reason) =>
        ApiCalls.TryAsync(() => api.VoidSupplierPaymentAsync(shopId, paymentId, new VoidSupplierPaymentRequest(reason)));
}
