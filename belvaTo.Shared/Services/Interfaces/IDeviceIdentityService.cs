using belvaTo.Shared.Models.Offline;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>This device's lasting id, kept in the local database.</summary>
public interface IDeviceIdentityService
{
    Task<string> GetOrCreateDeviceIdAsync();
    Task<LocalDeviceIdentity> GetIdentityAsync();

    /// <summary>True once this device has been paired to a shop.</summary>
    Task<bool> IsPairedAsync();
}
