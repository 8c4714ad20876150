/*
 * Forwards dine-in ordering calls to the SmartDine API and raises an event when an order is placed
 * or its status changes through this instance. List calls turn missing Data into an empty list,
 * lookups give null, and the two order changes return the order with an error text from
 * ApiCalls.TryAsync.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class SmartDineService(ISmartDineApi api) : ISmartDineService
{
    /// <summary>
    /// Raised only from PlaceOrderAsync, after the API returned an order, and synchronously, before
    /// that method returns.
    /// </summary>
    public event Action<SmartDineOrderDto>? OnOrderPlaced;
    public event Action<SmartDineOrderDto>? OnOrderStatusChanged;

    public async Task<List<SmartDineOrderDto>> GetActiveOrdersAsync(string shopId) => (await api.GetActiveOrdersAsync(shopId)).Data ?? [];

    public async Task<List<SmartDineOrderDto>> GetAllOrdersAsync(string shopId) => (await api.GetAllOrdersAsync(shopId)).Data ?? [];

    public async Task<(SmartDineOrderDto? Order, string? Error)> UpdateStatusAsync(string orderId, string status, string? reason = null)
    {
        var (order, error) = await ApiCalls.TryAsync(() => api.UpdateStatusAsync(orderId, new UpdateSmartDineStatusRequest(status, reason)));
        // A failed update leaves order null, so listeners hear only of changes the server
        // confirmed, while the error is still handed back.
        if (order is not null) OnOrderStatusChanged?.Invoke(order);
        return (order, error);
    }

    public Task<SmartDineMenuDto?> GetPublicMenuAsync(string shopId) => ApiCalls.DataOrNullAsync(() => api.GetMenuAsync(shopId));

    public Task<SmartDineWaitPrediction?> PredictWaitTimeAsync(string shopId, List<SmartDineItemDto> cart)
        => ApiCalls.DataOrNullAsync(() => api.PredictWaitAsync(shopId, new SmartDineCartRequest(cart)));

    public async Task<List<SmartDineMenuItemDto>> GetUpsellSuggestionsAsync(string shopId, List<string> productIds)
        => await ApiCalls.DataOrNullAsync(() => api.GetUpsellAsync(shopId, productIds)) ?? [];

    public async Task<(SmartDineOrderDto? Order, string? Error)> PlaceOrderAsync(PlaceSmartDineOrderRequest request)
    {
        var placed = await ApiCalls.TryAsync(() => api.PlaceOrderAsync(request));
        if (placed.Data is { } order) OnOrderPlaced?.Invoke(order);
        return placed;
    }

    public Task<SmartDineOrderDto?> TrackOrderAsync(string orderId) => ApiCalls.DataOrNullAsync(() => api.GetOrderAsync(orderId));
}
