using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ICreditApi
{
    /// <summary>Every credit customer's balance at a shop.</summary>
    [Get("/api/credit/{shopId}/summaries")]
    Task<ApiResponse<List<CreditSummaryDto>>> GetSummariesAsync(string shopId);

    [Get("/api/credit/{shopId}/customers/{customerId}")]
    Task<ApiResponse<CreditSummaryDto>> GetSummaryAsync(string shopId, string customerId);

    [Get("/api/credit/{shopId}/customers/{customerId}/wallet")]
    Task<ApiResponse<WalletViewDto>> GetWalletAsync(string shopId, string customerId);

    [Post("/api/credit/{shopId}/customers/{customerId}/give")]
    Task<ApiResponse<CreditSummaryDto>> GiveCreditAsync(string shopId, string customerId, [Body] GiveCreditRequest request);
}
