/*
 * Forwards supplier listing, creation and updates to the supplier API and returns each reply's
 * Data.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class SupplierService(ISupplierApi api) : ISupplierService
{
    /// <summary>
    /// A null status is passed on unchanged, and missing Data becomes an empty list.
    /// </summary>
    public async Task<List<SupplierDto>> GetByShopAsync(string shopId, string? status = null) => (await api.GetByShopAsync(shopId, status)).Data ?? [];

    public async Task<SupplierDto?> CreateAsync(CreateSupplierRequest request) => (await api.CreateAsync(request)).Data;

    public async Task<SupplierDto?> UpdateAsync(string supplierId, UpdateSupplierRequest request) => (await api.UpdateAsync(supplierId, request)).Data;
}
