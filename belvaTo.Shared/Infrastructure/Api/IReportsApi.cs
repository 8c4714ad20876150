using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's reports.</summary>
public interface IReportsApi
{
    /// <summary>Each cashier's sales between two times, best first, with the shop's totals.</summary>
    [Get("/api/shops/{shopId}/reports/staff-performance")]
    Task<ApiResponse<StaffLeaderboardDto>> GetStaffPerformanceAsync(string shopId, DateTime from, DateTime to);
}
