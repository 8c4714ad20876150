using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's details and settings.</summary>
public interface IShopService
{
    Task<ShopSettingsDto?> GetSettingsAsync(string shopId);
    Task<ShopDto?> GetMyShopAsync();
}
