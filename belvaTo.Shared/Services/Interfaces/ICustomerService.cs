using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's customers.</summary>
public interface ICustomerService
{
    /// <summary>The customers this device has kept, for offline search.</summary>
    Task<List<CustomerDto>> GetCachedAsync(string shopId);
    /// <summary>One page of the shop's customers, with the total count.</summary>
    Task<PagedResult<CustomerDto>> GetAllAsync(string shopId, int page, int pageSize);
    Task<CustomerDto?> SearchByEmailAsync(string email, string shopId);
    Task<CustomerDto?> SearchByPhoneAsync(string phone, string shopId);
    Task<List<CustomerDto>> SearchByNameAsync(string name, string shopId);
    Task<CustomerDto?> GetByIdAsync(string customerId);
    Task<CustomerDto?> CreateAsync(CreateCustomerRequest request);
    /// <summary>Saves the customer's details; throws with the server's reason when it refuses them.</summary>
    Task<CustomerDto?> UpdateAsync(string customerId, UpdateCustomerRequest request);
}
