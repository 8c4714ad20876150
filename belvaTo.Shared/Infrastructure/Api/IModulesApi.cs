using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>What a shop has switched on, its kind, country and trials.</summary>
public interface IModulesApi
{
    [Get("/api/shops/{shopId}/modules")]
    Task<ApiResponse<ModulesDto>> GetAsync(string shopId);
}
