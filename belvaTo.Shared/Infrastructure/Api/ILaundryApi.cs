using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Laundry orders and services.</summary>
public interface ILaundryApi
{
    /// <summary>The shop's orders, newest first; one customer's where <paramref name="customerId"/> is given.</summary>
    [Get("/api/shops/{shopId}/laundry/orders")]
    Task<ApiResponse<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? customerId, int page, int pageSize);
}
