/*
 * Keeps shifts both in the cloud and in a local SQLite table of serialized ShiftDto rows. Every
 * successful API answer is stored through KeepAsync. When a start or close fails on a network
 * error or timeout, the shift is built or changed locally and queued through LocalCache for the
 * sync pass. GetActiveAsync reads only the local table, so it also sees shifts started offline.
 * Other calls do not fall back offline.
 */
using System.Net;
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

/// <summary>
/// Shifts through the cloud, with each one kept on the device; a start or close made offline is
/// kept here and queued for the sync pass.
/// </summary>
public sealed class ShiftService(IShiftApi api, SQLiteAsyncConnection db, UserSession session) : IShiftService
{
    public async Task<ShiftDto?> GetActiveByStaffAsync(string userId)
    {
        try
        {
            // The shop id comes from the session and is an empty string when none is set.
            var res = await api.GetActiveByStaffAsync(session.ShopId ?? "", userId);
            // A 404 from the API means no active shift and returns null.
            return res.Success && res.Data is not null ? await KeepAsync(res.Data) : null;
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public async Task<ShiftDto?> GetActiveAsync(string shopId)
    {
        await db.CreateTableAsync<LocalShift>();
        // The status sits inside the JSON, so every row for the shop is deserialized before
        // filtering.
        var rows = await db.Table<LocalShift>().Where(s => s.ShopId == shopId).ToListAsync();
        // Keeps shifts whose Status is "Open" and takes the one with the latest StartTime, or null
        // if none is open.
        return rows.Select(r => JsonSerializer.Deserialize<ShiftDto>(r.Json, RefitDefaults.Json)!)
            .Where(s => s.Status == "Open").OrderByDescending(s => s.StartTime).FirstOrDefault();
    }

    public async Task<List<ShiftDto>> GetByShopAsync(string shopId) => (await api.GetByShopAsync(shopId)).Data ?? [];

    public async Task<(ShiftDto? Shift, string? Error)> StartAsync(StartShiftRequest request)
    {
        // Any failure other than a network error or timeout becomes user message text, and nothing
        // is stored.
        try
        {
            var res = await api.StartAsync(request);
            // A refused start returns the server's message, or fixed text when the server sent
            // none.
            return res.Success && res.Data is not null ? (await KeepAsync(res.Data), null) : (null, res.Message ?? "Could not start the shift.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // In the offline path, the start time and the manager's clock-in share one timestamp,
            // and the id is made on the device.
            var now = DateTime.UtcNow;
            var shift = new ShiftDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = request.ShopId, Name = request.Name, ManagerId = request.ManagerId,
                ManagerName = request.ManagerName, StartTime = now, OpeningFloat = request.OpeningFloat,
                Staff = [new ShiftStaffDto { UserId = request.ManagerId, FullName = request.ManagerName, Role = session.Role ?? "", IsClockedIn = true, ClockedInAt = now }],
            };
            // Queued as "Create" so the sync pass sends the whole shift up.
            return (await KeepAsync(shift, "Create"), null);
        }
        catch (Exception ex) { return (null, UserMessages.ToUserMessage(ex)); }
    }

    public async Task<ShiftDto?> AddStaffAsync(string shiftId, AddStaffToShiftRequest request)
    {
        // This call has no offline fallback, so its exceptions reach the caller; on success the
        // local copy is refreshed.
        var res = await api.AddStaffAsync(shiftId, request);
        return res.Success && res.Data is not null ? await KeepAsync(res.Data) : null;
    }

    public async Task ClockOutStaffAsync(string shiftId, string userId)
    {
        var res = await api.ClockOutStaffAsync(shiftId, userId);
        // Nothing is returned; the local copy is refreshed only when the server sends the shift
        // back.
        if (res.Success && res.Data is not null) await KeepAsync(res.Data);
    }

    /// <summary>
    /// Incidents are not stored in the local table.
    /// </summary>
    public Task<ShiftIncidentDto?> AddIncidentAsync(string shiftId, AddIncidentRequest request) =>
        ApiCalls.DataOrNullAsync(() => api.AddIncidentAsync(shiftId, request));

    public async Task<(ShiftDto? Shift, string? Error)> CloseAsync(string shiftId, CloseShiftRequest request)
    {
        try
        {
            var res = await api.CloseAsync(shiftId, request);
            return res.Success && res.Data is not null ? (await KeepAsync(res.Data), null) : (null, res.Message ?? "Could not close the shift.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            await db.CreateTableAsync<LocalShift>();
            // An offline close works only for a shift already stored on this till.
            var row = await db.FindAsync<LocalShift>(shiftId);
            if (row is null) return (null, "Shift not found on this till.");
            var shift = JsonSerializer.Deserialize<ShiftDto>(row.Json, RefitDefaults.Json)!;
            // Marks the shift closed at the current UTC time with the request's cash and notes,
            // then queues it as "Update".
            shift.Status = "Closed";
            shift.EndTime = DateTime.UtcNow;
            shift.ClosingCash = request.ClosingCash;
            shift.Notes = request.Notes;
            return (await KeepAsync(shift, "Update"), null);
        }
        catch (Exception ex) { return (null, UserMessages.ToUserMessage(ex)); }
    }

    /// <summary>Keeps a shift on the device, and queues it for the cloud when it was changed offline.</summary>
    private async Task<ShiftDto> KeepAsync(ShiftDto shift, string? queueAs = null)
    {
        // Creating the table here lets every caller save without preparing it first.
        await db.CreateTableAsync<LocalShift>();
        var json = JsonSerializer.Serialize(shift, RefitDefaults.Json);
        // InsertOrReplace is keyed by shift id, so each save overwrites the last. UpdatedAt is the
        // save time, not a time taken from the shift.
        await db.InsertOrReplaceAsync(new LocalShift { Id = shift.Id, ShopId = shift.ShopId, Json = json, UpdatedAt = DateTime.UtcNow });
        // Online results pass no queueAs and are stored without queueing; only offline changes are
        // queued.
        if (queueAs is not null) await LocalCache.QueueAsync(db, shift.ShopId, "Shift", shift.Id, queueAs, json);
        return shift;
    }
}
