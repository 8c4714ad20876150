using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Loyalty programmes, tiers and points.</summary>
public interface ILoyaltyApi
{
    /// <summary>The customer's points and tier, with a page of their points history.</summary>
    [Refit.Get("/api/shops/{shopId}/loyalty/customers/{customerId}")]
    Task<ApiResponse<CustomerLoyaltyProfileDto>> GetCustomerProfileAsync(string shopId, string customerId, int page);
}
