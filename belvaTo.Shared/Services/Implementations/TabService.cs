using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class TabService(ITabApi api) : ITabService
{
    public async Task<List<TabDto>> GetAllAsync(string shopId) => (await api.GetAllAsync(shopId)).Data ?? [];

    public async Task<List<KitchenOrderDto>> GetKitchenOrdersAsync(string shopId) => (await api.GetKitchenOrdersAsync(shopId)).Data ?? [];
}
