using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's suppliers.</summary>
public interface ISupplierService
{
    Task<List<SupplierDto>> GetByShopAsync(string shopId);
}
