using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Stocktakes.</summary>
public interface IStocktakeService
{
    /// <summary>Adds a count to a stocktake; false when the server refused it.</summary>
    Task<bool> SubmitCountAsync(string sessionId, StockCountRequest request);

    /// <summary>The shop's open count session, or null when none is open.</summary>
    Task<StocktakeSessionDto?> GetOpenAsync(string shopId);

    /// <summary>The new count session, or null when it couldn't start (one is already open).</summary>
    Task<StocktakeSessionDto?> OpenAsync(OpenStocktakeRequest request);

    /// <summary>The product's line as counted, or null when the count was refused.</summary>
    Task<StocktakeItemDto?> RecordCountAsync(string sessionId, RecordCountRequest request);
}
