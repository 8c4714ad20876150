/*
 * Wraps the loyalty API for customer profiles, points adjustments and programme settings. Each
 * call goes through ApiCalls.ResultAsync and comes back as a CreditResult.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class LoyaltyService(ILoyaltyApi api) : ILoyaltyService
{
    /// <summary>
    /// recentHistoryCount is sent unchanged; this class sets no default or upper limit for it.
    /// </summary>
    public Task<CreditResult<CustomerLoyaltyProfileDto>> GetCustomerProfileAsync(string shopId, string customerId, int recentHistoryCount) =>
        ApiCalls.ResultAsync(() => api.GetCustomerProfileAsync(shopId, customerId, recentHistoryCount));

    public Task<CreditResult<PointsAdjustmentDto>> AdjustPointsAsync(string shopId, AdjustPointsRequest request) => ApiCalls.ResultAsync(() => api.AdjustPointsAsync(shopId, request));

    public Task<CreditResult<LoyaltyProgramDto>> GetProgramAsync(string shopId) => ApiCalls.ResultAsync(() => api.GetProgramAsync(shopId));

    public Task<CreditResult<LoyaltyProgramDto>> ConfigureAsync(string shopId, ConfigureLoyaltyRequest request) => ApiCalls.ResultAsync(() => api.ConfigureAsync(shopId, request));

}
