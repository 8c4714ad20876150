using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface IProductService
{
    /// <summary>Refreshes the device's product cache from the cloud.</summary>
    Task SyncCacheAsync(string shopId);

    // specials: added for the specials screens
    /// <summary>The shop's products, as the cloud holds them now.</summary>
    Task<List<ProductDto>> GetAllAsync(string shopId);
}
