using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Sync;

/// <summary>One step of a device-to-device sync, for a progress bar.</summary>
public sealed record PeerSyncProgress(int Percentage, string Message);

/// <summary>The shop's sync key, which devices of one shop share to trust each other's data.</summary>
public interface ISyncKeyStore
{
    Task SetShopKeyAsync(byte[] key);
    /// <summary>The key kept, or null before pairing.</summary>
    Task<byte[]?> GetShopKeyAsync();
}

/// <summary>Keeps the shop's sync key in the device's secure storage.</summary>
public sealed class SyncKeyStore(IStorageService storage) : ISyncKeyStore
{
    private const string Key = "shop_sync_key";

    public Task SetShopKeyAsync(byte[] key) => storage.SetAsync(Key, Convert.ToBase64String(key));

    public async Task<byte[]?> GetShopKeyAsync() =>
        await storage.GetAsync(Key) is { Length: > 0 } b64 ? Convert.FromBase64String(b64) : null;
}
