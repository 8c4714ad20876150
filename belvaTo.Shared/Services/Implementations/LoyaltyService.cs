using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class LoyaltyService(ILoyaltyApi api) : ILoyaltyService
{
    public async Task<ApiResponse<CustomerLoyaltyProfileDto>> GetCustomerProfileAsync(string shopId, string customerId, int page)
    {
        try { return await api.GetCustomerProfileAsync(shopId, customerId, page); }
        catch (Exception ex) { return new() { Message = ex.ToUserMessage() }; }
    }
}
