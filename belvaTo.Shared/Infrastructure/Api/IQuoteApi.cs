using belvaTo.Shared.Quotes;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Quotes given to customers.</summary>
public interface IQuoteApi
{
    /// <summary>The shop's quotes, newest first; status and a customer or number search are optional.</summary>
    [Get("/api/shops/{shopId}/quotes")]
    Task<ApiResponse<List<QuoteDto>>> ListAsync(string shopId, string? status, string? search);

    /// <summary>Makes a quote; refused without lines or a customer.</summary>
    [Post("/api/quotes")]
    Task<ApiResponse<QuoteDto>> CreateAsync([Body] SaveQuoteRequest request);

    /// <summary>Changes an open quote.</summary>
    [Put("/api/quotes/{id}")]
    Task<ApiResponse<QuoteDto>> UpdateAsync(string id, [Body] SaveQuoteRequest request);

    [Post("/api/quotes/{id}/cancel")]
    Task<ApiResponse<QuoteDto>> CancelAsync(string id);
}
