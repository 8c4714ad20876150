using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Loyalty points and tiers.</summary>
public interface ILoyaltyService
{
    Task<ApiResponse<CustomerLoyaltyProfileDto>> GetCustomerProfileAsync(string shopId, string customerId, int page);
}
