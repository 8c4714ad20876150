namespace belvaTo.Shared.Services.Interfaces;

public interface IProductService
{
    /// <summary>Refreshes the device's product cache from the cloud.</summary>
    Task SyncCacheAsync(string shopId);
}
