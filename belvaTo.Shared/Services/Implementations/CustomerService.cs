/*
 * Looks customers up through the API's search and writes each one returned into LocalCustomer as
 * JSON, so GetCachedAsync and GetByIdAsync can answer from the device. Listing, email lookup and
 * phone lookup are all built on SearchByNameAsync.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>Customers from the cloud; every one seen is kept on the device so the till can find them offline.</summary>
public sealed class CustomerService(ICustomerApi api, SQLiteAsyncConnection db) : ICustomerService
{
    public async Task<List<CustomerDto>> GetCachedAsync(string shopId)
    {
        await db.CreateTableAsync<LocalCustomer>();
        var rows = await db.Table<LocalCustomer>().Where(c => c.ShopId == shopId).ToListAsync();
        return rows.Select(r => JsonSerializer.Deserialize<CustomerDto>(r.Json, RefitDefaults.Json)!).ToList();
    }

    public async Task<PagedResult<CustomerDto>> GetAllAsync(string shopId, int page, int pageSize)
    {
        // An empty search text is sent and paging is done here on the full result: page 2 with
        // size 20 skips 20 and takes the next 20, and TotalCount is the full count.
        var all = await SearchByNameAsync("", shopId);
        return new PagedResult<CustomerDto> { Items = all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), TotalCount = all.Count };
    }

    public async Task<CustomerDto?> SearchByEmailAsync(string email, string shopId) =>
        (await SearchByNameAsync(email.Trim(), shopId)).FirstOrDefault(c => string.Equals(c.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public async Task<CustomerDto?> SearchByPhoneAsync(string phone, string shopId) =>
        (await SearchByNameAsync(phone, shopId)).FirstOrDefault();

    public async Task<List<CustomerDto>> SearchByNameAsync(string name, string shopId)
    {
        var res = await api.SearchAsync(shopId, name);
        // A refused search gives an empty list and caches nothing.
        var found = res.Success ? res.Data ?? [] : [];
        foreach (var c in found) await KeepAsync(c);
        return found;
    }

    public async Task<CustomerDto?> GetByIdAsync(string customerId)
    {
        try
        {
            var res = await api.GetByIdAsync(customerId);
            if (res.Success && res.Data is { } c) { await KeepAsync(c); return c; }
        }
        catch (HttpRequestException) { }
        await db.CreateTableAsync<LocalCustomer>();
        var row = await db.FindAsync<LocalCustomer>(customerId);
        return row is null ? null : JsonSerializer.Deserialize<CustomerDto>(row.Json, RefitDefaults.Json);
    }

    public async Task<CustomerDto?> CreateAsync(CreateCustomerRequest request)
    {
        try
        {
            var res = await api.CreateAsync(request);
            if (!res.Success || res.Data is null) return null;
            await KeepAsync(res.Data);
            return res.Data;
        }
        catch (Exception ex) when (ex is HttpRequestException or Refit.ApiException) { return null; }
    }

    public async Task<CustomerDto?> UpdateAsync(string customerId, UpdateCustomerRequest request)
    {
        var res = await api.UpdateAsync(customerId, request);
        if (res.Data is { } c) await KeepAsync(c);
        return res.Data;
    }

    private async Task KeepAsync(CustomerDto c)
    {
        await db.CreateTableAsync<LocalCustomer>();
        // UpdatedAt records when the device stored the row, not when the server changed it.
        await db.InsertOrReplaceAsync(new LocalCustomer { Id = c.Id, ShopId = c.ShopId, Json = JsonSerializer.Serialize(c, RefitDefaults.Json), UpdatedAt = DateTime.UtcNow });
    }
}
