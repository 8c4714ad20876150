/*
 * Wraps the purchase-order API. Lists come from Data.Orders, and single reads and changes go
 * through ApiCalls.DataOrNullAsync.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class PurchaseOrderService(IPurchaseOrderApi api) : IPurchaseOrderService
{
    /// <summary>
    /// A null Data or a null Orders list gives an empty list.
    /// </summary>
    public async Task<List<PurchaseOrderListItemDto>> GetByShopAsync(string shopId, string? status = null) =>
        (await api.GetByShopAsync(shopId, status)).Data?.Orders ?? [];

    public Task<PurchaseOrderDto?> GetByIdAsync(string id) => ApiCalls.DataOrNullAsync(() => api.GetByIdAsync(id));

    public Task<PurchaseOrderDto?> CreateAsync(CreatePurchaseOrderRequest request) => ApiCalls.DataOrNullAsync(() => api.CreateAsync(request));

    /// <summary>
    /// Sending and recording an invoice report true whenever DataOrNullAsync returns a non-null
    /// value; the value itself is dropped.
    /// </summary>
    public async Task<bool> SendAsync(string id) => await ApiCalls.DataOrNullAsync(() => api.SendAsync(id)) is not null;

    public async Task<bool> RecordInvoiceAsync(string id, RecordSupplierInvoiceRequest request) => await ApiCalls.DataOrNullAsync(() => api.RecordInvoiceAsync(id, request)) is not null;

    public Task<PurchaseOrderDto?> TransitionStatusAsync(string id, TransitionPurchaseOrderStatusRequest request) =>
        ApiCalls.DataOrNullAsync(() => api.TransitionStatusAsync(id, request));
}
