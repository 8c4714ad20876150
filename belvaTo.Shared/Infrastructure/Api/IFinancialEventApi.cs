using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Money events sent on to accounting, and the ones that failed to go.</summary>
public interface IFinancialEventApi
{
    [Get("/api/financial-events/{shopId}/failed")]
    Task<ApiResponse<List<FinancialEventDto>>> GetFailedAsync(string shopId);
}
