using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Signs staff in and out and keeps the sign-in across restarts.</summary>
public interface IAuthService
{
    /// <summary>Restores the sign-in saved on this device, if any.</summary>
    Task InitializeAsync();

    /// <summary>Signs in with user name and password; the error is the server's words.</summary>
    Task<(bool Success, string? Error)> LoginAsync(string username, string password, bool reconnect = false);

    /// <summary>Signs in with a staff PIN at the shop this device is linked to.</summary>
    Task<(bool Success, string? Error)> LoginWithPinAsync(string pin, string? shopId);

    /// <summary>The shop this device was linked to by its last password sign-in.</summary>
    Task<(string? ShopId, string? ShopName)> GetDeviceShopAsync();

    Task<bool> RefreshTokenAsync();

    /// <summary>
    /// Checks a manager's PIN with the server. The message is "OFFLINE" when the server can't be
    /// reached, otherwise the server's reason for refusing.
    /// </summary>
    Task<(ManagerAuthResult? Manager, string? Message)> VerifyManagerPinAsync(string pin);

    Task LogoutAsync();
}
