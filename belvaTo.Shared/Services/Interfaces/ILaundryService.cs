using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Laundry orders.</summary>
public interface ILaundryService
{
    /// <summary>A page of the shop's orders, newest first; one customer's where <paramref name="customerId"/> is given.</summary>
    Task<CreditResult<PagedResult<LaundryOrderDto>>> GetOrdersAsync(string shopId, string? customerId = null, int page = 0, int pageSize = 50);
}
