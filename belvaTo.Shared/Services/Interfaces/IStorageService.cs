namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The device's private key/value store (tokens, the saved sign-in, settings).</summary>
public interface IStorageService
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    Task RemoveAsync(string key);
    Task ClearAllAsync();
}
