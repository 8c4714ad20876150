/*
 * Refit client that lists the staff of one shop, by shop id.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IStaffApi
{
    [Get("/api/shops/{shopId}/staff")]
    Task<ApiResponse<List<StaffDto>>> GetByShopAsync(string shopId);
}
