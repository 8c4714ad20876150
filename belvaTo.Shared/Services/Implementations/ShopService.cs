/*
 * Passes shop calls to the shop API and hands back each reply's Data, or for credit settings the
 * saved value together with an error text.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class ShopService(IShopApi api) : IShopService
{
    /// <summary>
    /// Unlike GetMyShopAsync, this call is not wrapped in ApiCalls.TryAsync, so nothing here
    /// catches a failing request.
    /// </summary>
    public async Task<ShopSettingsDto?> GetSettingsAsync(string shopId) => (await api.GetSettingsAsync(shopId)).Data;

    public Task<(CreditSettingsDto? Settings, string? Error)> SaveCreditSettingsAsync(string shopId, CreditSettingsDto settings) =>
        ApiCalls.TryAsync(() => api.SaveCreditSettingsAsync(shopId, settings));

    public async Task<ShopDto?> GetMyShopAsync() => (await ApiCalls.TryAsync(api.GetMyShopAsync)).Data;
}
