/*
 * Opens, continues and closes cash drawers through the API, keeping each drawer on the device as
 * JSON in LocalCashDrawer so the till keeps working offline. When the server can't be reached,
 * open and close are done locally and queued through LocalCache.QueueAsync for the sync pass, and
 * lookups fall back to the device copy. The open drawer's id is held in session.ActiveDrawerId,
 * which HasActiveDrawerAsync compares with what GetActiveAsync finds. Cash movements are written
 * to the device and the sync queue first and then sent; when a send succeeds, the row is marked
 * synced and its queue entry is removed.
 */
using System.Text.Json;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Models.Offline;
using belvaTo.Shared.Services.Interfaces;
using SQLite;

namespace belvaTo.Shared.Services.Implementations;

public sealed class CashDrawerService(ICashDrawerApi api, SQLiteAsyncConnection db, UserSession session, ISyncService sync) : ICashDrawerService
{
    public async Task<CashDrawerDto?> GetActiveAsync(string userId)
    {
        // Without a shop there is nothing to look up, so the result is null.
        if (string.IsNullOrEmpty(session.ShopId)) return null;
        try
        {
            var res = await api.GetActiveAsync(session.ShopId, userId);
            // Server answers are written to the device so the offline branch below can find them
            // later.
            return res.Success && res.Data is not null ? await KeepAsync(res.Data) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network errors and timeouts fall back to the device; a Refit refusal
            // propagates.
            await db.CreateTableAsync<LocalCashDrawer>();
            var shopId = session.ShopId;
            var rows = await db.Table<LocalCashDrawer>().Where(d => d.ShopId == shopId).ToListAsync();
            // Cashier and "Open" status are checked after decoding because they live inside the
            // JSON; the first match wins.
            return rows.Select(r => JsonSerializer.Deserialize<CashDrawerDto>(r.Json, RefitDefaults.Json)!)
                .FirstOrDefault(d => d.CashierId == userId && d.Status == "Open");
        }
    }

    public async Task<bool> HasActiveDrawerAsync(string userId) =>
        !string.IsNullOrEmpty(session.ActiveDrawerId) && (await GetActiveAsync(userId))?.Id == session.ActiveDrawerId;

    public async Task<List<CashDrawerDto>> GetOpenByShopAsync(string shopId) => (await api.GetOpenByShopAsync(shopId)).Data ?? [];

    public async Task<List<CashDrawerDto>> GetByShiftAsync(string shiftId) => (await api.GetByShiftAsync(shiftId)).Data ?? [];

    public async Task<(CashDrawerDto? Drawer, string? Error)> OpenAsync(OpenDrawerRequest request)
    {
        CashDrawerDto drawer;
        try
        {
            var res = await api.OpenAsync(request);
            if (!res.Success || res.Data is null) return (null, res.Message ?? "Could not open the drawer.");
            drawer = await KeepAsync(res.Data);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline open: the id is made here and the drawer is queued as a Create, with the
            // expected balance starting at the opening balance.
            drawer = await KeepAsync(new CashDrawerDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = request.ShopId, CashierId = request.CashierId, CashierName = request.CashierName,
                RegisterNumber = request.RegisterNumber, ShiftId = request.ShiftId, OpeningBalance = request.OpeningBalance,
                ExpectedBalance = request.OpeningBalance, OpenedAt = DateTime.UtcNow, Notes = request.Notes,
            }, queueAs: "Create");
        }
        catch (Exception ex) { return (null, UserMessages.ToUserMessage(ex)); }
        session.ActiveDrawerId = drawer.Id;
        return (drawer, null);
    }

    public async Task ContinueAsync(CashDrawerDto drawer)
    {
        await KeepAsync(drawer);
        session.ActiveDrawerId = drawer.Id;
    }

    public async Task<(CashDrawerDto? Drawer, string? Error)> CloseAsync(CloseDrawerRequest request)
    {
        try
        {
            // Queued changes are pushed first, so they reach the server before it closes the
            // drawer.
            await sync.SyncAsync(session.ShopId);
            var res = await api.CloseAsync(request.DrawerId, request);
            // closeSynced records on the device row that the server has closed this drawer.
            return res.Success && res.Data is not null ? (await KeepAsync(res.Data, closeSynced: true), null) : (null, res.Message ?? "Could not close the drawer.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline close: only a drawer already kept on this device can be closed; it is
            // changed inside its JSON and queued as an Update.
            await db.CreateTableAsync<LocalCashDrawer>();
            var row = await db.FindAsync<LocalCashDrawer>(request.DrawerId);
            if (row is null) return (null, "That drawer is not on this till.");
            var drawer = JsonSerializer.Deserialize<CashDrawerDto>(row.Json, RefitDefaults.Json)!;
            drawer.Status = "Closed";
            drawer.ClosingBalance = request.ClosingBalance;
            drawer.ClosedAt = DateTime.UtcNow;
            drawer.Notes = request.Notes;
            return (await KeepAsync(drawer, queueAs: "Update"), null);
        }
        catch (Exception ex) { return (null, UserMessages.ToUserMessage(ex)); }
    }

    /// <summary>Keeps a drawer on the device, and queues it for the cloud when it was changed offline.</summary>
    private async Task<CashDrawerDto> KeepAsync(CashDrawerDto drawer, string? queueAs = null, bool closeSynced = false)
    {
        await db.CreateTableAsync<LocalCashDrawer>();
        var json = JsonSerializer.Serialize(drawer, RefitDefaults.Json);
        await db.InsertOrReplaceAsync(new LocalCashDrawer
        {
            Id = drawer.Id, ServerId = queueAs == "Create" ? null : drawer.Id, ShopId = drawer.ShopId, Json = json,
            UpdatedAt = DateTime.UtcNow, IsCloseSynced = closeSynced,
        });
        // Only offline changes are queued; server results are stored without a queue entry.
        if (queueAs is not null) await LocalCache.QueueAsync(db, drawer.ShopId, "CashDrawer", drawer.Id, queueAs, json);
        return drawer;
    }

    public async Task<List<LocalCashMovement>> GetLocalMovementsAsync(string drawerId)
    {
        await db.CreateTableAsync<LocalCashMovement>();
        return await db.Table<LocalCashMovement>().Where(m => m.DrawerId == drawerId).OrderBy(m => m.Timestamp).ToListAsync();
    }

    public async Task<bool> RecordMovementAsync(CashMovementRequest request) =>
        (await ApiCalls.TryAsync(() => api.RecordMovementAsync(request.DrawerId, request))).Data is not null;

    public async Task<(bool Ok, string? Error)> RecordMovementOfflineFirstAsync(CashMovementRequest request, string managerId, string managerName)
    {
        if (request.Amount <= 0) return (false, "Enter an amount above zero.");
        if (string.IsNullOrWhiteSpace(request.DrawerId)) return (false, "No drawer is open.");
        // One client reference serves as the row id and as the ClientRef in both the queued
        // payload and the live call, so a movement sent live and again from the queue carries the
        // same reference.
        var clientRef = request.ClientRef ?? Guid.NewGuid().ToString("N");
        var movement = new LocalCashMovement
        {
            Id = clientRef, ShopId = session.ShopId ?? "", DrawerId = request.DrawerId, MovementType = request.MovementType,
            Amount = request.Amount, IsOutflow = request.IsOutflow, Reason = request.Reason, ByName = managerName,
        };
        await db.CreateTableAsync<LocalCashMovement>();
        await db.CreateTableAsync<SyncQueueEntity>();
        // Row and queue entry are written before the network call, so a failed send still leaves
        // the movement to be sent later.
        await db.InsertAsync(movement);
        var queued = new SyncQueueEntity
        {
            ShopId = movement.ShopId, EntityType = "CashMovement", EntityId = movement.Id, Operation = "Create",
            PayloadJson = JsonSerializer.Serialize(request with { ClientRef = clientRef }, RefitDefaults.Json),
        };
        await db.InsertAsync(queued);
        try
        {
            var res = await api.RecordMovementAsync(request.DrawerId, request with { ClientRef = clientRef });
            // An unsuccessful answer leaves the row unsynced and its queue entry in place.
            if (res.Success)
            {
                movement.IsSynced = true;
                await db.UpdateAsync(movement);
                await db.DeleteAsync(queued);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Refit.ApiException)
        {
            // Kept and queued: the sync pass sends it once the server is back.
        }
        // Success is reported once the movement is stored locally, whether or not the server took
        // it.
        return (true, null);
    }
}
