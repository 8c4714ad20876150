namespace belvaTo.Shared.Services.Interfaces;

public interface ICategoryService
{
    /// <summary>Refreshes the device's category cache from the cloud.</summary>
    Task SyncCacheAsync(string shopId);
}
