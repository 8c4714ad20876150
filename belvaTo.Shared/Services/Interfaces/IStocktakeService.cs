using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Stocktakes.</summary>
public interface IStocktakeService
{
    /// <summary>Adds a count to a stocktake; false when the server refused it.</summary>
    Task<bool> SubmitCountAsync(string sessionId, StockCountRequest request);
}
