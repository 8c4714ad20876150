using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's own settings and details.</summary>
public interface IShopApi
{
    [Get("/api/shops/{shopId}/settings")]
    Task<ApiResponse<ShopSettingsDto>> GetSettingsAsync(string shopId);
}
