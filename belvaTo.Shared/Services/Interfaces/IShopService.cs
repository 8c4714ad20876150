using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's details and settings.</summary>
public interface IShopService
{
    Task<ShopSettingsDto?> GetSettingsAsync(string shopId);
    /// <summary>Saves the shop's credit rules; the error is why they were not saved.</summary>
    Task<(CreditSettingsDto? Settings, string? Error)> SaveCreditSettingsAsync(string shopId, CreditSettingsDto settings);
    Task<ShopDto?> GetMyShopAsync();
}
