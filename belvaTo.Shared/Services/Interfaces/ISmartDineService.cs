using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>SmartDine orders and menus.</summary>
public interface ISmartDineService
{
    /// <summary>Orders not yet paid or cancelled.</summary>
    Task<List<SmartDineOrderDto>> GetActiveOrdersAsync(string shopId);

    Task<List<SmartDineOrderDto>> GetAllOrdersAsync(string shopId);

    /// <summary>Moves an order to <paramref name="status"/>; false when the server refuses.</summary>
    Task<bool> UpdateStatusAsync(string orderId, string status, string? reason = null);
}
