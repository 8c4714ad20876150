using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Stocktakes: counts of stock on the shelf.</summary>
public interface IStocktakeApi
{
    [Post("/api/stocktakes/{sessionId}/counts")]
    Task<ApiResponse<bool>> SubmitCountAsync(string sessionId, [Body] StockCountRequest request);
}
