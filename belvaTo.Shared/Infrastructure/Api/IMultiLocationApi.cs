using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>An organisation's branches: the shops it runs, compared.</summary>
public interface IMultiLocationApi
{
    /// <summary>Today's figures per branch: <c>{ branches: [{ shopName, revenueToday, transactionsToday }] }</c>.</summary>
    [Get("/api/organisations/{organisationId}/report/latest")]
    Task<ApiResponse<object>> GetLatestReportAsync(string organisationId);
}
