using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface IPurchaseOrderService
{
    Task<List<PurchaseOrderListItemDto>> GetByShopAsync(string shopId, string? status = null);
}
