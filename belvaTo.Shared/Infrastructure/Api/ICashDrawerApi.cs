using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Cash drawers: opening floats, cash in and out, closing counts.</summary>
public interface ICashDrawerApi
{
    /// <summary>The drawer a user has open, or no data when none is.</summary>
    [Get("/api/shops/{shopId}/cash-drawers/active")]
    Task<ApiResponse<CashDrawerDto>> GetActiveAsync(string shopId, [Query] string userId);

    [Post("/api/cash-drawers/{drawerId}/movements")]
    Task<ApiResponse<CashMovementDto>> RecordMovementAsync(string drawerId, [Body] CashMovementRequest request);
}
