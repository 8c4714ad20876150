using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>SmartDine: table ordering, kitchen and floor screens.</summary>
public interface ISmartDineApi
{
    /// <summary>Orders not yet paid or cancelled.</summary>
    [Get("/api/smartdine/{shopId}/orders/active")]
    Task<ApiResponse<List<SmartDineOrderDto>>> GetActiveOrdersAsync(string shopId);
}
