using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class LaundryService(ILaundryApi api) : ILaundryService
{
    public Task<CreditResult<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? customerId = null, int page = 0, int pageSize = 50) =>
        ApiCalls.ResultAsync(() => api.GetOrdersAsync(shopId, customerId, page, pageSize));
}
