/*
 * Refit client for one shop's analytics, with the shop id in the path. The two feeds send take as
 * a query value, which is 20 when the caller leaves it out.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IAnalyticsApi
{
    [Get("/api/analytics/{shopId}/dashboard")]
    Task<ApiResponse<AnalyticsDashboardDto>> GetDashboardAsync(string shopId);

    [Get("/api/analytics/{shopId}/anomalies")]
    Task<ApiResponse<AnomalyFeedDto>> GetAnomaliesAsync(string shopId, int take = 20);

    [Get("/api/analytics/{shopId}/insights")]
    Task<ApiResponse<InsightFeedDto>> GetInsightsAsync(string shopId, int take = 20);
}
