using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Loyalty points and tiers.</summary>
public interface ILoyaltyService
{
    /// <summary>The customer's points and tier, with their latest <paramref name="recentHistoryCount"/> points movements.</summary>
    Task<CreditResult<CustomerLoyaltyProfileDto>> GetCustomerProfileAsync(string shopId, string customerId, int recentHistoryCount);
    Task<CreditResult<PointsAdjustmentDto>> AdjustPointsAsync(string shopId, AdjustPointsRequest request);
    Task<CreditResult<LoyaltyProgramDto>> GetProgramAsync(string shopId);
    Task<CreditResult<LoyaltyProgramDto>> ConfigureAsync(string shopId, ConfigureLoyaltyRequest request);
}
