using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface ITabService
{
    Task<List<TabDto>> GetAllAsync(string shopId);
    Task<List<KitchenOrderDto>> GetKitchenOrdersAsync(string shopId);
    Task<TabDto?> GetByIdAsync(string tabId);
    /// <summary>Closes the tab as a sale paid by <paramref name="method"/>; the closed tab, or why not.</summary>
    Task<(TabDto? Tab, string? Error)> CloseAsync(string tabId, string method, decimal amountTendered);
    /// <summary>Adds one of the product to the tab; the tab, or why not.</summary>
    Task<(TabDto? Tab, string? Error)> AddItemAsync(string tabId, string productId);
    /// <summary>Takes an amount (or a percentage) off the tab with a manager's PIN; the tab, or why not.</summary>
    Task<(TabDto? Tab, string? Error)> ApplyDiscountAsync(string tabId, decimal amount, bool isPercentage, string? managerPin);
}
