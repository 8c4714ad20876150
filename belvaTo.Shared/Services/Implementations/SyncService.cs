/*
 * Reads the queue for one shop in Id order, 200 rows at a time, pushes each batch with this
 * device's id, then deletes the rows the server accepted and marks the rest before reading on.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

/// <summary>
/// Drains the device's queue of offline changes to the cloud: the rows the server takes leave
/// the queue, refused ones stay with the reason and an attempt count.
/// </summary>
public sealed class SyncService(SQLiteAsyncConnection db, ISyncApi api, IDeviceIdentityService device) : ISyncService
{
    private const int Batch = 200;

    /// <summary>
    /// Counts queued rows for every shop, not just one.
    /// </summary>
    public async Task<int> GetPendingCountAsync()
    {
        await db.CreateTableAsync<SyncQueueEntity>();
        return await db.Table<SyncQueueEntity>().CountAsync();
    }

    public async Task<int> SyncAsync(string? shopId)
    {
        // With no shop there is nothing to push, so 0 comes back before the database is touched.
        if (string.IsNullOrEmpty(shopId)) return 0;
        await db.CreateTableAsync<SyncQueueEntity>();
        var deviceId = await device.GetOrCreateDeviceIdAsync();
        var sent = 0;
        // skip counts the refused rows left in the queue, because accepted rows are deleted.
        // Example: 200 rows are read, 150 are accepted and 50 are refused, so the next query skips
        // those 50 and reads the following 200.
        var skip = 0;
        while (true)
        {
            var rows = await db.Table<SyncQueueEntity>().Where(q => q.ShopId == shopId)
                .OrderBy(q => q.Id).Skip(skip).Take(Batch).ToListAsync();
            if (rows.Count == 0) return sent;
            var res = await api.PushAsync(shopId, new SyncPushRequest(deviceId,
                rows.Select(r => new SyncChangeDto(r.Id, r.EntityType, r.EntityId, r.Operation, r.PayloadJson, r.CreatedAt)).ToList()));
            // A failed push ends the run, and the rows already removed in earlier batches stay
            // counted in sent.
            if (!res.Success || res.Data is null) return sent;
            foreach (var row in rows)
            {
                if (res.Data.Accepted.Contains(row.Id))
                {
                    await db.DeleteAsync(row);
                    sent++;
                    continue;
                }
                row.Attempts++;
                // Uses this row's own reason when the server gave one, else the message of the
                // whole response.
                row.LastError = res.Data.Rejected.GetValueOrDefault(row.Id) ?? res.Message;
                await db.UpdateAsync(row);
                skip++;
            }
        }
    }
}
