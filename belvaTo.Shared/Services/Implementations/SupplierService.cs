using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class SupplierService(ISupplierApi api) : ISupplierService
{
    public async Task<List<SupplierDto>> GetByShopAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];
}
