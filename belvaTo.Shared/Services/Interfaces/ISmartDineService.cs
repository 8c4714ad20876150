using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>SmartDine orders and menus.</summary>
public interface ISmartDineService
{
    /// <summary>Orders not yet paid or cancelled.</summary>
    Task<List<SmartDineOrderDto>> GetActiveOrdersAsync(string shopId);
}
