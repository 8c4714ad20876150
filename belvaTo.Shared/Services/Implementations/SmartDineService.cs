using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class SmartDineService(ISmartDineApi api) : ISmartDineService
{
    public async Task<List<SmartDineOrderDto>> GetActiveOrdersAsync(string shopId) => (await api.GetActiveOrdersAsync(shopId)).Data ?? [];
}
