using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>SmartDine orders and menus.</summary>
public interface ISmartDineService
{
    /// <summary>An order placed through this service.</summary>
    event Action<SmartDineOrderDto>? OnOrderPlaced;

    /// <summary>An order moved on through this service.</summary>
    event Action<SmartDineOrderDto>? OnOrderStatusChanged;

    /// <summary>Orders not yet completed or cancelled.</summary>
    Task<List<SmartDineOrderDto>> GetActiveOrdersAsync(string shopId);

    Task<List<SmartDineOrderDto>> GetAllOrdersAsync(string shopId);

    /// <summary>Moves an order to <paramref name="status"/>; false when the server refuses.</summary>
    Task<(SmartDineOrderDto? Order, string? Error)> UpdateStatusAsync(string orderId, string status, string? reason = null);

    /// <summary>The shop's menu for guests, or null when the shop isn't found.</summary>
    Task<SmartDineMenuDto?> GetPublicMenuAsync(string shopId);

    /// <summary>How long the cart would take to make now.</summary>
    Task<SmartDineWaitPrediction?> PredictWaitTimeAsync(string shopId, List<SmartDineItemDto> cart);

    /// <summary>What guests who ordered these products also ordered.</summary>
    Task<List<SmartDineMenuItemDto>> GetUpsellSuggestionsAsync(string shopId, List<string> productIds);

    /// <summary>Places the order; the order, or why it was refused.</summary>
    Task<(SmartDineOrderDto? Order, string? Error)> PlaceOrderAsync(PlaceSmartDineOrderRequest request);

    /// <summary>One order by its id, for the guest's tracker.</summary>
    Task<SmartDineOrderDto?> TrackOrderAsync(string orderId);
}
