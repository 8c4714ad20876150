using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ICreditApi
{
    /// <summary>Every credit customer's balance at a shop.</summary>
    [Get("/api/credit/{shopId}/summaries")]
    Task<ApiResponse<List<CreditSummaryDto>>> GetSummariesAsync(string shopId);
}
