using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class StocktakeService(IStocktakeApi api) : IStocktakeService
{
    public async Task<bool> SubmitCountAsync(string sessionId, StockCountRequest request) =>
        (await api.SubmitCountAsync(sessionId, request)).Success;

    public Task<StocktakeSessionDto?> OpenAsync(OpenStocktakeRequest request) => DataOrNull(() => api.OpenAsync(request));

    public Task<StocktakeItemDto?> RecordCountAsync(string sessionId, RecordCountRequest request) => DataOrNull(() => api.RecordCountAsync(sessionId, request));

    private static async Task<T?> DataOrNull<T>(Func<Task<ApiResponse<T>>> call) where T : class
    {
        try { return (await call()).Data; }
        catch (Refit.ApiException) { return null; }
    }
}
