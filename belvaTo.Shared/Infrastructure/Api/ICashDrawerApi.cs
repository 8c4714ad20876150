using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Cash drawers: opening floats, cash in and out, closing counts.</summary>
public interface ICashDrawerApi
{
    /// <summary>The drawer a user has open, or no data when none is.</summary>
    [Get("/api/shops/{shopId}/cash-drawers/active")]
    Task<ApiResponse<CashDrawerDto>> GetActiveAsync(string shopId, [Query] string userId);

    [Post("/api/cash-drawers/{drawerId}/movements")]
    Task<ApiResponse<CashMovementDto>> RecordMovementAsync(string drawerId, [Body] CashMovementRequest request);

    /// <summary>Every drawer open in the shop, on any till.</summary>
    [Get("/api/shops/{shopId}/cash-drawers/open")]
    Task<ApiResponse<List<CashDrawerDto>>> GetOpenByShopAsync(string shopId);

    /// <summary>The drawers opened on a shift, open or closed.</summary>
    [Get("/api/shifts/{shiftId}/cash-drawers")]
    Task<ApiResponse<List<CashDrawerDto>>> GetByShiftAsync(string shiftId);

    [Post("/api/cash-drawers/open")]
    Task<ApiResponse<CashDrawerDto>> OpenAsync([Body] OpenDrawerRequest request);

    [Post("/api/cash-drawers/{drawerId}/close")]
    Task<ApiResponse<CashDrawerDto>> CloseAsync(string drawerId, [Body] CloseDrawerRequest request);
}
