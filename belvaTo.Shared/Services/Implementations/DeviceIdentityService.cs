/*
 * Keeps one lasting identity row for this device in a local SQLite table, and records pairing
 * results onto that same row. Every read goes through GetIdentityAsync, which creates the row with
 * a fresh id on first use and returns the stored row after that. A one-slot semaphore serializes
 * that method, so two early callers can't both find the table empty and each insert a row. The
 * store version manifest lives in its own table and is read on its own, newest first.
 */
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Ble;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Sync;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>Makes this device's id once and keeps it in the local database.</summary>
public sealed class DeviceIdentityService(SQLiteAsyncConnection db, IDeviceNameProvider? names = null) : IDeviceIdentityService
{
    /// <summary>
    /// One slot lets only one GetIdentityAsync run at a time, so its check-then-insert can't
    /// interleave with another call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<string> GetOrCreateDeviceIdAsync() => (await GetIdentityAsync()).DeviceId;

    public async Task<bool> IsPairedAsync() => (await GetIdentityAsync()).IsPaired;

    public async Task<LocalDeviceIdentity> GetIdentityAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Creating the table on every call means the first read also works on a brand-new
            // database file.
            await db.CreateTableAsync<LocalDeviceIdentity>();
            // Only the first row is read; the code keeps a single identity because it inserts only
            // when none is found.
            var identity = await db.Table<LocalDeviceIdentity>().FirstOrDefaultAsync();
            if (identity is not null) return identity;
            // The "N" format writes the Guid as 32 hex digits with no hyphens; the name provider
            // is optional, so DeviceName may be null.
            identity = new LocalDeviceIdentity
            {
                DeviceId = Guid.NewGuid().ToString("N"),
                DeviceName = names?.Name,
                CreatedAt = DateTime.UtcNow,
            };
            await db.InsertAsync(identity);
            return identity;
        }
        finally { _gate.Release(); }
    }

    public async Task SavePairingResultAsync(PairingResult result, string adminDeviceId, string? wifiPassword)
    {
        // Going through GetIdentityAsync ensures a row exists to update. A refused result still
        // stores the shop details, with IsPaired false and Status "Refused".
        var identity = await GetIdentityAsync();
        identity.ShopId = result.ShopId;
        identity.ShopName = result.ShopName;
        identity.AdminDeviceId = adminDeviceId;
        identity.WifiPassword = wifiPassword;
        identity.IsPaired = result.Approved;
        identity.Status = result.Approved ? "Active" : "Refused";
        await db.UpdateAsync(identity);
    }

    public async Task<LocalStoreVersionManifest?> GetCurrentStoreVersionAsync()
    {
        await db.CreateTableAsync<LocalStoreVersionManifest>();
        // Takes the manifest with the latest UpdatedAt, or null when the table is empty.
        return await db.Table<LocalStoreVersionManifest>().OrderByDescending(m => m.UpdatedAt).FirstOrDefaultAsync();
    }
}
