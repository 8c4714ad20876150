/*
 * Refit client for stocktakes. A session is opened for a shop, or the open one is fetched, and
 * counts are then recorded against the session id.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Stocktakes: counts of stock on the shelf.</summary>
public interface IStocktakeApi
{
    /// <summary>
    /// Answers only a bool, whereas RecordCountAsync answers the counted item.
    /// </summary>
    [Post("/api/stocktakes/{sessionId}/counts")]
    Task<ApiResponse<bool>> SubmitCountAsync(string sessionId, [Body] StockCountRequest request);

    [Get("/api/shops/{shopId}/stocktakes/open")]
    Task<ApiResponse<StocktakeSessionDto>> GetOpenAsync(string shopId);

    [Post("/api/stocktakes")]
    Task<ApiResponse<StocktakeSessionDto>> OpenAsync([Body] OpenStocktakeRequest request);

    [Post("/api/stocktakes/{sessionId}/items")]
    Task<ApiResponse<StocktakeItemDto>> RecordCountAsync(string sessionId, [Body] RecordCountRequest request);
}
