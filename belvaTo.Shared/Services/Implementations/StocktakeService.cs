/*
 * Passes stocktake calls to the stocktake API: finding or opening a session, recording item counts
 * and submitting a count.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class StocktakeService(IStocktakeApi api) : IStocktakeService
{
    /// <summary>
    /// Only the reply's Success flag is kept, and any data or message the server sends is dropped.
    /// </summary>
    public async Task<bool> SubmitCountAsync(string sessionId, StockCountRequest request) =>
        (await api.SubmitCountAsync(sessionId, request)).Success;

    public Task<StocktakeSessionDto?> GetOpenAsync(string shopId) => ApiCalls.DataOrNullAsync(() => api.GetOpenAsync(shopId));

    public Task<StocktakeSessionDto?> OpenAsync(OpenStocktakeRequest request) => ApiCalls.DataOrNullAsync(() => api.OpenAsync(request));

    public Task<StocktakeItemDto?> RecordCountAsync(string sessionId, RecordCountRequest request) => ApiCalls.DataOrNullAsync(() => api.RecordCountAsync(sessionId, request));
}
