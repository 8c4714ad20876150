using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's customers.</summary>
public interface ICustomerApi
{
    /// <summary>Customers whose name, phone or email holds <paramref name="q"/>; all of them for an empty one.</summary>
    [Get("/api/shops/{shopId}/customers")]
    Task<ApiResponse<List<CustomerDto>>> SearchAsync(string shopId, string? q = null);

    [Get("/api/customers/{customerId}")]
    Task<ApiResponse<CustomerDto>> GetByIdAsync(string customerId);

    [Post("/api/customers")]
    Task<ApiResponse<CustomerDto>> CreateAsync([Body] CreateCustomerRequest request);

    [Put("/api/customers/{customerId}")]
    Task<ApiResponse<CustomerDto>> UpdateAsync(string customerId, [Body] UpdateCustomerRequest request);
}
