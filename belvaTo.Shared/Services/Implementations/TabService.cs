/*
 * Forwards tab calls to the tab API. Lists turn missing Data into empty lists and a single tab
 * comes back or null. Closing a tab, adding an item and applying a discount return the updated tab
 * with an error text from ApiCalls.TryAsync.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class TabService(ITabApi api) : ITabService
{
    public async Task<List<TabDto>> GetAllAsync(string shopId) => (await api.GetAllAsync(shopId)).Data ?? [];

    public async Task<List<KitchenOrderDto>> GetKitchenOrdersAsync(string shopId) => (await api.GetKitchenOrdersAsync(shopId)).Data ?? [];

    public Task<TabDto?> GetByIdAsync(string tabId) => ApiCalls.DataOrNullAsync(() => api.GetByIdAsync(tabId));

    public Task<(TabDto? Tab, string? Error)> CloseAsync(string tabId, string method, decimal amountTendered)
        => ApiCalls.TryAsync(() => api.CloseAsync(tabId, new CloseTabRequest(method, amountTendered)));

    public Task<(TabDto? Tab, string? Error)> AddItemAsync(string tabId, string productId)
        => ApiCalls.TryAsync(() => api.AddItemAsync(tabId, new AddTabItemRequest(productId)));

    /// <summary>
    /// managerPin is passed through untouched, and whether a discount needs it is left to the API.
    /// </summary>
    public Task<(TabDto? Tab, string? Error)> ApplyDiscountAsync(string tabId, decimal amount, bool isPercentage, string? managerPin)
        => ApiCalls.TryAsync(() => api.ApplyDiscountAsync(tabId, new TabDiscountRequest(amount, isPercentage, managerPin)));
}
