using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's suppliers.</summary>
public interface ISupplierService
{
    /// <summary>The shop's suppliers; only those with the status when one is given.</summary>
    Task<List<SupplierDto>> GetByShopAsync(string shopId, string? status = null);
    Task<SupplierDto?> CreateAsync(CreateSupplierRequest request);
    Task<SupplierDto?> UpdateAsync(string supplierId, UpdateSupplierRequest request);
}
