using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface ICategoryService
{
    /// <summary>Refreshes the device's category cache from the cloud.</summary>
    Task SyncCacheAsync(string shopId);

    // specials: added for the specials screens
    /// <summary>The shop's categories, as the cloud holds them now.</summary>
    Task<List<CategoryDto>> GetAllAsync(string shopId);
}
