using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>
/// Staff who signed in on this device, keyed by a salted hash of their secret, so they can sign
/// in while the server is away. The secrets themselves are never kept.
/// </summary>
public interface IOfflineCredentialStore
{
    Task SavePasswordAsync(string shopId, string username, string password, LoginResponse login);
    Task SavePinAsync(string shopId, string pin, LoginResponse login);
    /// <summary>The staff member this PIN belongs to at the shop, as last signed in here; null if unknown.</summary>
    Task<LoginResponse?> TryPinAsync(string shopId, string pin);
    Task<LoginResponse?> TryPasswordAsync(string shopId, string username, string password);
}
