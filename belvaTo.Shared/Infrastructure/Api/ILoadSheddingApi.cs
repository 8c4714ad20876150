using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Load-shedding schedules for the shop's area.</summary>
public interface ILoadSheddingApi
{
    /// <summary>The slot the shop's area is in now, if any.</summary>
    [Get("/api/shops/{shopId}/loadshedding/status")]
    Task<ApiResponse<List<LoadSheddingStatusDto>>> GetCurrentStatusAsync(string shopId);
}
