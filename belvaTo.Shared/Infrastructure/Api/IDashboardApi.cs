/*
 * Refit client for the shop dashboard: a summary and the top products over the same from–to range,
 * with take capping the product list.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IDashboardApi
{
    [Get("/api/shops/{shopId}/dashboard/summary")]
    Task<ApiResponse<DashboardSummaryDto>> GetSummaryAsync(string shopId, DateTime from, DateTime to);

    [Get("/api/shops/{shopId}/dashboard/top-products")]
    Task<ApiResponse<List<TopProductDto>>> GetTopProductsAsync(string shopId, DateTime from, DateTime to, int take);
}
