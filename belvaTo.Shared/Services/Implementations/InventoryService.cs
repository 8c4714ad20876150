using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class InventoryService(IInventoryApi api) : IInventoryService
{
    public async Task<List<InventoryDto>> GetShopMovementsAsync(string shopId, string? type, int take) =>
        (await api.GetShopMovementsAsync(shopId, type, take)).Data ?? [];

    public async Task<List<InventoryDto>> GetByProductAsync(string productId) => (await api.GetByProductAsync(productId)).Data ?? [];

    public async Task<int> GetStockAsync(string productId) => (await api.GetStockAsync(productId)).Data;

    public Task<(InventoryDto? Movement, string? Error)> TryRecordMovementAsync(RecordMovementRequest request) =>
        Try(() => api.RecordMovementAsync(request));

    public async Task<bool> BulkAdjustAsync(BulkAdjustRequest request) => (await api.BulkAdjustAsync(request)).Success;

    public async Task<List<SupplierReturnDto>> GetSupplierReturnsAsync(string shopId, string? status) =>
        (await api.GetSupplierReturnsAsync(shopId, status)).Data ?? [];

    public Task<(SupplierReturnDto? Return, string? Error)> CreateSupplierReturnAsync(string shopId, CreateSupplierReturnRequest request) =>
        Try(() => api.CreateSupplierReturnAsync(shopId, request));

    public Task<(SupplierReturnDto? Return, string? Error)> MarkSupplierReturnCreditedAsync(string shopId, string returnId, SupplierCreditedRequest request) =>
        Try(() => api.MarkSupplierReturnCreditedAsync(shopId, returnId, request));

    public Task<(SupplierOwedDetailDto? Detail, string? Error)> GetSupplierOwedAsync(string shopId, string supplierId) =>
        Try(() => api.GetSupplierOwedAsync(shopId, supplierId));

    public Task<(SupplierPaymentDto? Payment, string? Error)> RecordSupplierPaymentAsync(string shopId, RecordSupplierPaymentRequest request) =>
        Try(() => api.RecordSupplierPaymentAsync(shopId, request));

    public Task<(SupplierPaymentDto? Payment, string? Error)> VoidSupplierPaymentAsync(string shopId, string paymentId, string reason) =>
        Try(() => api.VoidSupplierPaymentAsync(shopId, paymentId, new VoidSupplierPaymentRequest(reason)));

    private static async Task<(T?, string?)> Try<T>(Func<Task<ApiResponse<T>>> call) where T : class
    {
        try
        {
            var res = await call();
            return res.Success ? (res.Data, null) : (null, res.Message);
        }
        catch (Exception ex) { return (null, ex.ToUserMessage()); }
    }
}
