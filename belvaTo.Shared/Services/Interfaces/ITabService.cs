using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface ITabService
{
    Task<List<TabDto>> GetAllAsync(string shopId);
    Task<List<KitchenOrderDto>> GetKitchenOrdersAsync(string shopId);
}
