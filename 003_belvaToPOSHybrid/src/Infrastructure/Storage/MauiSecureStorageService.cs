using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.POS.Hybrid.Infrastructure.Storage;

/// <summary>The app's private store over the platform secure store (with its fallback).</summary>
public class MauiSecureStorageService(ResilientSecureStore store) : IStorageService
{
    public Task<string?> GetAsync(string key) => store.GetAsync(key);

    public Task SetAsync(string key, string value) => store.SetAsync(key, value);

    public Task RemoveAsync(string key)
    {
        store.Remove(key);
        return Task.CompletedTask;
    }

    /// <summary>Clears everything but the database key, without which the device database can't be read.</summary>
    public async Task ClearAllAsync()
    {
        var dbKey = await store.GetAsync(EncryptedDatabase.KeyName);
        store.RemoveAll();
        if (dbKey is not null) await store.SetAsync(EncryptedDatabase.KeyName, dbKey);
    }
}
