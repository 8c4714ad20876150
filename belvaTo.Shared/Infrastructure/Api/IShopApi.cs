using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's own settings and details.</summary>
public interface IShopApi
{
    [Get("/api/shops/{shopId}/settings")]
    Task<ApiResponse<ShopSettingsDto>> GetSettingsAsync(string shopId);

    [Put("/api/shops/{shopId}/settings/credit")]
    Task<ApiResponse<CreditSettingsDto>> SaveCreditSettingsAsync(string shopId, [Body] CreditSettingsDto settings);

    /// <summary>The caller's own shop: its plan and standing.</summary>
    [Get("/api/shops/mine")]
    Task<ApiResponse<ShopDto>> GetMyShopAsync();
}
