using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class PurchaseOrderService(IPurchaseOrderApi api) : IPurchaseOrderService
{
    public async Task<List<PurchaseOrderListItemDto>> GetByShopAsync(string shopId, string? status = null) =>
        (await api.GetByShopAsync(shopId, status)).Data?.Orders ?? [];

    public Task<PurchaseOrderDto?> GetByIdAsync(string id) => DataOrNull(() => api.GetByIdAsync(id));

    public Task<PurchaseOrderDto?> CreateAsync(CreatePurchaseOrderRequest request) => DataOrNull(() => api.CreateAsync(request));

    public async Task<bool> SendAsync(string id) => await DataOrNull(() => api.SendAsync(id)) is not null;

    public async Task<bool> RecordInvoiceAsync(string id, RecordSupplierInvoiceRequest request) => await DataOrNull(() => api.RecordInvoiceAsync(id, request)) is not null;

    public Task<PurchaseOrderDto?> TransitionStatusAsync(string id, TransitionPurchaseOrderStatusRequest request) =>
        DataOrNull(() => api.TransitionStatusAsync(id, request));

    private static async Task<PurchaseOrderDto?> DataOrNull(Func<Task<ApiResponse<PurchaseOrderDto>>> call)
    {
        try { return (await call()).Data; }
        catch (Refit.ApiException) { return null; }
    }
}
