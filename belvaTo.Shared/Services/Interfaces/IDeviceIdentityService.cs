using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Ble;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>This device's lasting id, kept in the local database.</summary>
public interface IDeviceIdentityService
{
    Task<string> GetOrCreateDeviceIdAsync();
    Task<LocalDeviceIdentity> GetIdentityAsync();

    /// <summary>True once this device has been paired to a shop.</summary>
    Task<bool> IsPairedAsync();

    /// <summary>Keeps the shop and admin device an approved pairing names; the device is then Active.</summary>
    Task SavePairingResultAsync(PairingResult result, string adminDeviceId, string? wifiPassword);

    /// <summary>The newest store version this device holds, if any.</summary>
    Task<LocalStoreVersionManifest?> GetCurrentStoreVersionAsync();
}
