using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's cash flow forecast and the fixed costs it rests on.</summary>
public interface ICashFlowApi
{
    /// <summary>The current forecast; no days until one has been generated.</summary>
    [Get("/api/shops/{shopId}/cashflow")]
    Task<ApiResponse<CashFlowDetailDto>> GetAsync(string shopId);

    [Post("/api/shops/{shopId}/cashflow/generate")]
    Task<ApiResponse<CashFlowDetailDto>> GenerateAsync(string shopId, [Body] GenerateCashFlowRequest request);

    /// <summary>The saved fixed costs as stored (null before any are saved).</summary>
    [Get("/api/shops/{shopId}/cashflow/costs")]
    Task<ApiResponse<object>> GetCostsAsync(string shopId);

    [Put("/api/shops/{shopId}/cashflow/costs")]
    Task<ApiResponse<object>> UpdateCostsAsync(string shopId, [Body] UpdateFixedCostsRequest request);
}
