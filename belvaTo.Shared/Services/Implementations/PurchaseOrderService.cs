using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class PurchaseOrderService(IPurchaseOrderApi api) : IPurchaseOrderService
{
    public async Task<List<PurchaseOrderListItemDto>> GetByShopAsync(string shopId, string? status = null) =>
        (await api.GetByShopAsync(shopId, status)).Data ?? [];
}
