/*
 * Declares Refit calls for a shop's loyalty data. Each method maps to one route that its shopId
 * fills, and each answer arrives wrapped in ApiResponse.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Loyalty programmes, tiers and points.</summary>
public interface ILoyaltyApi
{
    /// <summary>The customer's points and tier, with their latest <paramref name="recentHistoryCount"/> points movements.</summary>
    [Get("/api/shops/{shopId}/loyalty/customers/{customerId}")]
    Task<ApiResponse<CustomerLoyaltyProfileDto>> GetCustomerProfileAsync(string shopId, string customerId, int recentHistoryCount);

    /// <summary>
    /// The adjustment goes in the request body, and the answer describes it as the server recorded
    /// it.
    /// </summary>
    [Post("/api/shops/{shopId}/loyalty/adjust")]
    Task<ApiResponse<PointsAdjustmentDto>> AdjustPointsAsync(string shopId, [Body] AdjustPointsRequest request);

    [Get("/api/shops/{shopId}/loyalty/program")]
    Task<ApiResponse<LoyaltyProgramDto>> GetProgramAsync(string shopId);

    /// <summary>
    /// The PUT goes to the same route that GetProgramAsync reads, and the answer is the programme
    /// as saved.
    /// </summary>
    [Put("/api/shops/{shopId}/loyalty/program")]
    Task<ApiResponse<LoyaltyProgramDto>> ConfigureAsync(string shopId, [Body] ConfigureLoyaltyRequest request);
}
