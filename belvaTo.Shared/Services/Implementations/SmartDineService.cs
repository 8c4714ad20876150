using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class SmartDineService(ISmartDineApi api) : ISmartDineService
{
    public async Task<List<SmartDineOrderDto>> GetActiveOrdersAsync(string shopId) => (await api.GetActiveOrdersAsync(shopId)).Data ?? [];

    public async Task<List<SmartDineOrderDto>> GetAllOrdersAsync(string shopId) => (await api.GetAllOrdersAsync(shopId)).Data ?? [];

    public async Task<bool> UpdateStatusAsync(string orderId, string status, string? reason = null)
        => (await ApiCalls.TryAsync(() => api.UpdateStatusAsync(orderId, new UpdateSmartDineStatusRequest(status, reason)))).Error is null;
}
