/*
 * Sales dashboard reads for the signed-in shop, with a call that drops answers kept for reuse.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The signed-in shop's sales figures, cached briefly.</summary>
public interface IDashboardService
{
    Task<DashboardSummaryDto?> GetSummaryAsync(DateTime from, DateTime to);
    Task<List<TopProductDto>> GetTopProductsAsync(DateTime from, DateTime to, int take);
    /// <summary>
    /// Drops all kept answers, so the next reads call the server.
    /// </summary>
    void InvalidateCache();
}
